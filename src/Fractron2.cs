namespace Fractron2
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Xml.Serialization;
	using System.Windows.Forms;
	using System.Drawing;
	using OpenTK;
	using OpenTK.Graphics;
	using MTUtil;
    using Cuda;

	internal sealed class Program
	{
		[STAThread]
		static void Main(string[] args)
		{	
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			
			MainForm mainform = null; 
			try {
				mainform = new MainForm();
				// Subscribed before Run so idle work starts with the message loop; the matching
				// unsubscribe in finally must use the same method on the same form.
				Application.Idle += new EventHandler(mainform.HandleIdle);
				Application.Run(mainform);
			}
			catch(Exception e)
			{
				// Any exception thrown while building or running the main form ends here, so the
				// crash dialog is the last thing shown before Main returns.
				CrashForm.Show(e);
			}
			finally
			{
                // mainform is still null when the constructor itself threw, so there is nothing to
                // unhook or close.
                if (mainform != null)
                {
                    Application.Idle -= new EventHandler(mainform.HandleIdle);
                    mainform.Close();
                }
			}
		}
	}


	/// <summary>
	/// Represents an IFS fractal. 
	/// </summary>
	public class Fractal
	{
		public Affine2D CameraTransform;	
		public List<Branch> Branches;
		public float Brightness = 1f;
		public float Gamma = 2f;

		public Fractal()
		{
			// The camera starts as a uniform scale by 2 with no translation.
			CameraTransform = new Affine2D(2, 0, 0, 2, 0, 0);
			Brightness = 1f;
			Gamma = 2f;
			Branches = new List<Branch>();	
		}
		
		/// <summary>
		/// This is just a simple default fractal with three branches.
		/// </summary>
		public static Fractal BuildDefault()
		{		
			Fractal fractal = new Fractal();
			
			Branch branch1 = new Branch();
			// The three branches each halve the plane and move toward a different corner of a
			// triangle (0.433 is about sqrt(3)/4), which gives a Sierpinski-style default.
			branch1.Transform = new Affine2D(.5f, 0f, 0f, .5f, .433f, -.25f);
			// Color is a point on the palette bitmap, not an RGB value: X and Y in 0..1 each map
			// to 0..255 pixels.
			branch1.Color = new Vec2(1.0f, .5f);
			fractal.Branches.Add(branch1);
			
			Branch branch2 = new Branch();
			branch2.Transform = new Affine2D(.5f, 0f, 0f, .5f, -.433f, -.25f);
			branch2.Color = new Vec2(.25f, .9f);
			fractal.Branches.Add(branch2);
			
			Branch branch3 = new Branch();
			branch3.Transform = new Affine2D(.5f, 0f, 0f, .5f, 0f, .5f);
			branch3.Color = new Vec2(.25f, .1f);
			fractal.Branches.Add(branch3);
			
			return fractal;
		}
	}
	
	
	/// <summary>
	/// This class represents one of the branches of an IFS fractal.
	/// </summary>
	public class Branch
	{
		// This matrix is actually this:
		//
		//		( Transform(0), Transform(1), 0 )
		//		( Transform(2), Transform(3), 0 )
		//		( Translate(0), Translate(1), 1 )
		//	
		public Affine2D Transform;
		public Vec2 Color;
		public float Weight;
		public float ColorWeight;

		// Here are the variations and their factors:
		public float LinearFactor;
		public float SinusoidalFactor;
		public float SphericalFactor;
		public float SwirlFactor;
		public float HorseshoeFactor;
		public float PolarFactor;
		public float HandkerchiefFactor;
		public float HeartFactor;
		public float DiscFactor;
		public float SpiralFactor;
		public float HyperbolicFactor;
		public float DiamondFactor;
		public float ExFactor;
		public float JuliaFactor;
		public float LorentzFactor;
		
		public Branch()
		{
			Transform = new Affine2D(.5f, 0f, 0f, .5f, 0f , 0f);
			Color = new Vec2(.5f, .5f);
			Weight = 1f;
			ColorWeight = .5f;
			// Only the linear variation starts on, so a new branch is a plain affine map until
			// other factors are set.
			LinearFactor = 1f;
		}
		
		public float GetFactor(FactorType f)
		{
			switch(f)
			{
				case FactorType.Linear: return LinearFactor;
				case FactorType.Sinusoidal: return SinusoidalFactor;
				case FactorType.Spherical: return SphericalFactor;
				case FactorType.Swirl: return SwirlFactor;
				case FactorType.Horseshoe: return HorseshoeFactor;
				case FactorType.Polar: return PolarFactor;
				case FactorType.Handkerchief: return HandkerchiefFactor;
				case FactorType.Heart: return HeartFactor;
				case FactorType.Disc: return DiscFactor;
				case FactorType.Spiral: return SpiralFactor;
				case FactorType.Hyperbolic: return HyperbolicFactor;
				case FactorType.Diamond: return DiamondFactor;
				case FactorType.Ex: return ExFactor;
				case FactorType.Julia: return JuliaFactor;
				case FactorType.Lorentz: return LorentzFactor;
			}
			// Values outside the switch read as zero rather than throwing.
			return 0f;
		}
		
		/// <summary>
		/// Values outside the switch are ignored without error.
		/// </summary>
		public void SetFactor(FactorType f, float value)
		{
			switch(f)
			{
				case FactorType.Linear: LinearFactor = value; break;
				case FactorType.Sinusoidal: SinusoidalFactor = value; break;
				case FactorType.Spherical: SphericalFactor = value; break;
				case FactorType.Swirl: SwirlFactor = value; break;
				case FactorType.Horseshoe: HorseshoeFactor = value; break;
				case FactorType.Polar: PolarFactor = value; break;
				case FactorType.Handkerchief: HandkerchiefFactor = value; break;
				case FactorType.Heart: HeartFactor = value; break;
				case FactorType.Disc: DiscFactor = value; break;
				case FactorType.Spiral: SpiralFactor = value; break;
				case FactorType.Hyperbolic: HyperbolicFactor = value; break;
				case FactorType.Diamond: DiamondFactor = value; break;
				case FactorType.Ex: ExFactor = value; break;
				case FactorType.Julia: JuliaFactor = value; break;
				case FactorType.Lorentz: LorentzFactor = value; break;
			}
		}
	}
	
	
	/// <summary>
	/// This delegate is used for fractal changed events.
	/// </summary>
	/// <param name="frac"></param>
	/// <param name="triggeredBy"></param>
	public delegate void FractalChangedHandler(Fractal frac, object triggeredBy);


	/// <summary>
	/// The FractalManager class encapsulates a fractal along with
	/// other commonly used information. I often refer to FractalManager
	/// as the "central controller" of the application, as all the changes
	/// to the fractal flow through it. 
	/// </summary>
	public static class FractalManager
	{
		// A single fractal
		private static Fractal fractal = Fractal.BuildDefault();
		// A coloring palette. This is set externally.
		private static Bitmap palette = DefaultPaletteGenerator.GenerateDefaultPalette();
		// The index of the currently-selected branch
		private static int selectedBranchIndex = -1;
		
		// Events for when certain things happen.
		public static event FractalChangedHandler
		BranchSelected, 	// Called when the currently-selected branch changes
		GeometryChanged,	// Called when any geometry (transforms, cem, etc) is changed
		ToneMapChanged, 	// Called when the fractal's "tone map" changes (i.e. gamma or brightness)
		PaletteChanged;		// Called when the palette image is changed
		
		/// <summary>
		/// Triggers all events
		/// </summary>
		public static Fractal Fractal
		{
			get { return fractal; }
			set
			{
				fractal = value;
				// Replacing the whole fractal raises all three events, each with a null
				// triggeredBy, since every view may depend on it.
				NotifyGeometryChanged(null);
				NotifyToneMapChanged(null);
				NotifyPaletteChanged(null);
			}
		}

		
		////////////////////////////////
		// Direct access to interesting fields.

		public static Affine2D CameraTransform
		{
			get { return fractal.CameraTransform; }
			set
			{
				fractal.CameraTransform = value;
				NotifyGeometryChanged(null);
			}
		}
		public static float Brightness
		{
			get { return fractal.Brightness; }
			// Unlike CameraTransform, setting this raises no event; callers must call
			// NotifyToneMapChanged themselves.
			set { fractal.Brightness = value; }
		}
		public static float Gamma
		{
			get { return fractal.Gamma; }
			set { fractal.Gamma = value; }
		}
		public static Bitmap Palette
		{
			get { return palette; }
			set 
			{ 
                // Null is accepted; SampleBranchColor then returns black and PaletteControl skips
                // drawing the image.
                palette = value;
                NotifyPaletteChanged(null);
            }
		}
	
		
		/// <summary>
		/// Here's a few ways to get the sequence of branches.
		/// </summary>
		public static IList<Branch> Branches
		{
			// This is the live list, so adding or removing branches here raises no event and can
			// leave selectedBranchIndex pointing past the end.
			get { return fractal.Branches; }
		}

        public static int SelectedBranchIndex
        {
            get { return selectedBranchIndex; }
            set
            {
                // Any out-of-range value, including a negative one, is stored as -1, meaning no
                // selection; the event still fires.
                if (value >= 0 && value < fractal.Branches.Count)
                    selectedBranchIndex = value;
                else
                    selectedBranchIndex = -1;
                if (BranchSelected != null)
                    BranchSelected(fractal, selectedBranchIndex);
            }
        }
		public static Branch SelectedBranch
		{
			get 
			{ 
				if (selectedBranchIndex >= 0 && selectedBranchIndex < fractal.Branches.Count)
					return fractal.Branches[selectedBranchIndex];
				else
					return null;
			}
			set
			{
				// IndexOf gives -1 for null or for a branch not in this fractal, which clears the
				// selection.
				selectedBranchIndex = fractal.Branches.IndexOf(value);
				if (BranchSelected != null)
					BranchSelected(fractal, selectedBranchIndex);
			}
		}
		
		
		/// <summary>
		/// The Notify.... methods cause all events of that type to go off.
		/// Called when making changes to the fractal.
		/// </summary>
		/// <param name="triggeredBy"></param>
		public static void NotifyGeometryChanged(object triggeredBy)
		{
			if (GeometryChanged != null)
				GeometryChanged(fractal, triggeredBy); 
		}
		
		public static void NotifyToneMapChanged(object triggeredBy)
		{
			if (ToneMapChanged != null)
				ToneMapChanged(fractal, triggeredBy);
		}
		
		public static void NotifyPaletteChanged(object triggeredBy)
		{
			if (PaletteChanged != null)
				PaletteChanged(fractal, triggeredBy);
		}
		
		
		/// <summary>
		/// A few helper methods for dealing with the palette.
		/// </summary>
		/// <param name="i"></param>
		/// <returns></returns>
		public static bool IsBranchIndex(int i)
		{
			return (i >= 0 && i < fractal.Branches.Count);
		}
		
		public static Color SampleBranchColor(int i)
		{
			// make sure we have a palette
			if (!IsBranchIndex(i) || palette == null)
				return Color.Black;

			// Scaling by 255 and clamping keeps the lookup inside a 256x256 palette; for example X
			// = 0.5 reads pixel column 127.
			int x = Util.Clamp((int)(fractal.Branches[i].Color.X * 255), 0, 255);
			int y = Util.Clamp((int)(fractal.Branches[i].Color.Y * 255), 0, 255);
			return palette.GetPixel(x, y);
		}
		
		public static void WriteToFile(string filename)
		{
			try
			{
				using (TextWriter writer = new StreamWriter(filename))
				{
					XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
					// Mapping the empty prefix to the empty namespace stops the serializer from
					// writing the xsi and xsd namespace declarations on the root element.
					ns.Add("", "");
					XmlSerializer serializer = new XmlSerializer(typeof(Fractal));
					serializer.Serialize(writer, fractal, ns);
				}
			}
			catch(FileNotFoundException ex)
			{
				MessageBox.Show(ex.Message, "File not found", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch(System.Xml.XmlException ex)
			{
				MessageBox.Show(ex.Message, "XML error",  MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch(InvalidOperationException ex)
			{
				MessageBox.Show(ex.Message, "XML error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		
		public static void ReadFromFile(string filename)
		{
			try
			{
				Fractal newFractal;
				using (TextReader reader = new StreamReader(filename))
				{
					XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
					ns.Add("", "");
					XmlSerializer serializer = new XmlSerializer(typeof(Fractal));
					// Deserialize returns a whole new Fractal, so a failure part way through leaves
					// the current one untouched.
					newFractal = (Fractal)serializer.Deserialize(reader);
				}
			
				// If we got here, deserialization succeeded.
				// We won't clobber our old fractal unless the new one is valid.
				fractal = newFractal;
				// Unlike the Fractal setter, loading raises no PaletteChanged, and
				// selectedBranchIndex is kept even when the new fractal has fewer branches.
				NotifyGeometryChanged(null);
				NotifyToneMapChanged(null);
			}
			catch(FileNotFoundException ex)
			{
				MessageBox.Show(ex.Message, "File not found", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch(System.Xml.XmlException ex)
			{
				MessageBox.Show("This file is not a valid fractron file. " + ex.Message, "XML error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch(InvalidOperationException ex)
			{
				MessageBox.Show("This file is not a valid fractron file. " + ex.Message, "XML error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
	
	public class InfoDialog : Form
	{
		public InfoDialog(Device dev)
		{
			this.Text = "Video Card Info";
			StringWriter writer = new StringWriter();
			if(dev == null)
			{
				writer.WriteLine("No video card selected.");
			}
			else
			{
				writer.WriteLine(dev.Name);
				writer.WriteLine("Cores: " + dev.MultiprocessorCount + " multiprocessors");
				writer.WriteLine("Speed: " + dev.ClockRate_mhz + " Mhz");
				// Shifting by 20 turns bytes into whole megabytes, rounding down; shifting by 10
				// below turns bytes into kilobytes.
				writer.WriteLine("Memory: " + (dev.TotalMemory >> 20) + " Mb");
				writer.WriteLine("Registers: " + dev.Registers + " per multiprocessor");
				writer.WriteLine("Shared Memory: " + (dev.SharedMemory >> 10) + " Kb per multiprocessor");
			}
			
			// The fill-docked text box is added before the button: docking starts from the control
			// added last, so the text box fills the space left above the button.
			Button okButton = new Button();
			okButton.Text = "OK";
			okButton.Dock = DockStyle.Bottom;
			okButton.Click += HandleOkClicked;
			
			TextBox text = new TextBox();
			text.ReadOnly = true;
			text.Multiline = true;
			text.Text = writer.ToString();
			text.Dock = DockStyle.Fill;
			Controls.Add(text);
			Controls.Add(okButton);
		}
		
		public void HandleOkClicked(object sender, EventArgs ea)
		{
			this.Close();
		}
	}
}
