/*
 * Keeps 65,536 points on the GPU and renders them a little more on each step. The constructor
 * compiles three shader programs and makes the point, branch and palette objects, and Allocate
 * adds an accumulation texture sized to the view. Each Iterate rebuilds the tables when a fractal
 * or palette change has set the restart flag, moves the points with the iteration shader into the
 * other of two point textures, and after a warm-up plots them. RenderFractal only reads the
 * accumulation. All calls need the creating GL context current.
 */
namespace Fractron2
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;

    using OpenTK.Graphics.OpenGL;

    using MTUtil;

    /// <summary>
    /// The default engine. The points of the chaos game (x, y, u, v) live in a float texture; a GLSL
    /// pass moves them one step per Iterate, and another plots them with additive blending into a
    /// float accumulation buffer, which RenderFractal tone maps onto the current framebuffer.
    /// </summary>
    public class OpenGLFractalEngine : FractalEngine
    {
        /// <summary>
        /// The iteration shader's point index uses 256 as its row length, so that index matches
        /// this side only while it is 256.
        /// </summary>
        protected const int PointSide = 256;
        protected const int PointCount = PointSide * PointSide;
        // Each branch is one row of BranchTexels RGBA texels: (cumulative weight, colour weight,
        // colour u, colour v), (m0, m1, m2, m3), (tx, ty, 0, 0), then the 15 factors.
        protected const int BranchTexels = 7;
        /// <summary>
        /// The first steps are not plotted, so points that start at random move toward the
        /// attractor before they add to the picture.
        /// </summary>
        const int WarmUp = 20;

        const string VertexPassThrough = @"#version 130
void main() { gl_Position = gl_Vertex; }";

        // The hash gives each point and step its own pseudo-random numbers.
        const string IterateShader = @"#version 130
uniform sampler2D points, branches;
uniform int branchCount;
uniform uint seed;
const float PI = 3.14159265;
uint hash(uint x) { x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; return x ^ (x >> 16); }
float rnd(uint h) { return float(h >> 8) / 16777216.0; }
vec4 branch(int texel, int b) { return texelFetch(branches, ivec2(texel, b), 0); }
void main() {
    ivec2 id = ivec2(gl_FragCoord.xy);
    vec4 pt = texelFetch(points, id, 0);
    uint h = hash(uint(id.y * 256 + id.x) ^ hash(seed));
    float pick = rnd(h) * branch(0, branchCount - 1).x;
    int b = 0;
    while (b < branchCount - 1 && branch(0, b).x <= pick) b++;
    vec4 w = branch(0, b), m = branch(1, b);
    vec2 q = vec2(pt.x * m.x + pt.y * m.z, pt.x * m.y + pt.y * m.w) + branch(2, b).xy;
    vec4 f0 = branch(3, b), f1 = branch(4, b), f2 = branch(5, b), f3 = branch(6, b);
    float r2 = dot(q, q) + 1e-10, r = sqrt(r2), t = atan(q.x, q.y);
    float p0 = sin(t + r), p1 = cos(t - r), omega = PI * float(hash(h) & 1u);
    vec2 p = f0.x * q + f0.y * sin(q) + f0.z * q / r2
        + f0.w * vec2(q.x * sin(r2) - q.y * cos(r2), q.x * cos(r2) + q.y * sin(r2))
        + f1.x * vec2((q.x - q.y) * (q.x + q.y), 2.0 * q.x * q.y) / r
        + f1.y * vec2(t / PI, r - 1.0)
        + f1.z * r * vec2(p0, p1)
        + f1.w * r * vec2(sin(t * r), -cos(t * r))
        + f2.x * t / PI * vec2(sin(PI * r), cos(PI * r))
        + f2.y * vec2(cos(t) + sin(r), sin(t) - cos(r)) / r
        + f2.z * vec2(sin(t) / r, r * cos(t))
        + f2.w * vec2(sin(t) * cos(r), cos(t) * sin(r))
        + f3.x * r * vec2(p0 * p0 * p0 + p1 * p1 * p1, p0 * p0 * p0 - p1 * p1 * p1)
        + f3.y * sqrt(r) * vec2(cos(t / 2.0 + omega), sin(t / 2.0 + omega))
        + f3.z * q / sqrt(max(abs(1.0 - r2), 1e-10));
    gl_FragColor = vec4(p, mix(pt.zw, w.zw, w.y));
}";

        /// <summary>
        /// Each vertex holds a point's texel. The point's x and y go through the inverse camera and
        /// the aspect scale, and its u and v, times 255 and clamped to 0..255, pick the palette
        /// texel that colours it.
        /// </summary>
        const string PlotVertexShader = @"#version 130
uniform sampler2D points, palette;
uniform vec4 camera;
uniform vec2 cameraShift, aspect;
out vec4 color;
void main() {
    vec4 pt = texelFetch(points, ivec2(gl_Vertex.xy), 0);
    gl_Position = vec4((pt.x * camera.xy + pt.y * camera.zw + cameraShift) * aspect, 0.0, 1.0);
    color = vec4(texelFetch(palette, ivec2(clamp(pt.zw * 255.0, 0.0, 255.0)), 0).rgb, 1.0);
}";

        /// <summary>
        /// An alpha of 1 per point makes the accumulation's alpha a hit count under additive
        /// blending.
        /// </summary>
        const string PlotFragmentShader = @"#version 130
in vec4 color;
void main() { gl_FragColor = color; }";

        /// <summary>
        /// Colour is the mean of the colours summed into a pixel, and brightness is logarithmic in
        /// the hit count, relative to reference. With brightness 1 and gamma 2, 3 hits and
        /// reference 15 give log 4 / log 16 = 0.5, and 0.5 to the power 1/2 is about 0.71.
        /// </summary>
        const string ToneMapShader = @"#version 130
uniform sampler2D accumulation;
uniform float brightness, gamma, reference;
void main() {
    vec4 a = texelFetch(accumulation, ivec2(gl_FragCoord.xy), 0);
    float scale = pow(clamp(brightness * log(1.0 + a.a) / log(1.0 + reference), 0.0, 1.0), 1.0 / gamma);
    gl_FragColor = vec4(a.rgb / max(a.a, 1.0) * scale, 1.0);
}";

        /// <summary>
        /// Four floats per point (x, y, u, v), filled with starting values by Restart; the base
        /// MovePoints works only on the textures and never reads them back into this array.
        /// </summary>
        protected readonly float[] points = new float[PointCount * 4];
        /// <summary>
        /// Null until the first Restart; its length also gives MovePoints the branch count.
        /// </summary>
        protected float[] branchData;
        protected uint seed;
        /// <summary>
        /// Steps since Restart, compared with WarmUp.
        /// </summary>
        int iterations;
        readonly Random random = new Random();
        /// <summary>
        /// Two textures, so that one is read while the other is written; current indexes the one
        /// holding the latest points.
        /// </summary>
        readonly int[] pointTextures = new int[2];
        int current;
        int iterateProgram, plotProgram, toneMapProgram;
        int pointFramebuffer, branchTexture, paletteTexture, vertexBuffer;
        int accumulationTexture, accumulationFramebuffer, xRes, yRes;
        /// <summary>
        /// True at start, so the first Iterate builds the branch table, the palette and the points.
        /// </summary>
        bool restart = true;
        /// <summary>
        /// Points drawn into the accumulation since Restart, used for the rate and the tone map
        /// reference.
        /// </summary>
        long plotted;
        readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Kept in a field so Destroy removes the same delegate that was added.
        /// </summary>
        readonly FractalChangedHandler restartHandler;

        /// <summary>
        /// Needs a current GL context; CreateProgram throws if a shader fails to compile.
        /// </summary>
        public OpenGLFractalEngine()
        {
            iterateProgram = CreateProgram(VertexPassThrough, IterateShader);
            plotProgram = CreateProgram(PlotVertexShader, PlotFragmentShader);
            toneMapProgram = CreateProgram(VertexPassThrough, ToneMapShader);
            for (int i = 0; i < 2; i++)
                pointTextures[i] = CreateTexture(PointSide, PointSide);
            pointFramebuffer = GL.GenFramebuffer();
            branchTexture = GL.GenTexture();
            paletteTexture = GL.GenTexture();

            // One vertex per point, holding the texel that the plot shader reads the point from.
            float[] texels = new float[PointCount * 2];
            for (int i = 0; i < PointCount; i++)
            {
                // Point i sits at texel (i mod 256, i / 256), so point 300 is texel (44, 1).
                texels[2 * i] = i % PointSide;
                texels[2 * i + 1] = i / PointSide;
            }
            vertexBuffer = GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);
            GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(sizeof(float) * texels.Length), texels, BufferUsageHint.StaticDraw);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

            restartHandler = delegate(Fractal frac, object triggeredBy) { restart = true; };
            // Any geometry or palette change only sets the flag; the GL work happens in the next
            // Iterate, where the context is current.
            FractalManager.GeometryChanged += restartHandler;
            FractalManager.PaletteChanged += restartHandler;
        }

        public override bool IsAllocated()
        {
            // Deallocate resets the name to zero, so a nonzero name means a live accumulation
            // buffer.
            return accumulationTexture != 0;
        }

        public override void Allocate(int xRes, int yRes)
        {
            // Earlier buffers are not freed here; MainForm's resize handler calls Deallocate
            // first.
            this.xRes = xRes;
            this.yRes = yRes;
            accumulationTexture = CreateTexture(xRes, yRes);
            accumulationFramebuffer = GL.GenFramebuffer();
            Attach(accumulationFramebuffer, accumulationTexture);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            // The new texture has no defined contents, so the next Iterate clears it and starts
            // over.
            restart = true;
        }

        public override void Deallocate()
        {
            // The zero check means a second call, as Dispose may make after an earlier Deallocate,
            // does nothing.
            if (accumulationTexture != 0)
            {
                GL.DeleteFramebuffer(accumulationFramebuffer);
                GL.DeleteTexture(accumulationTexture);
                accumulationTexture = 0;
            }
        }

        public override void Destroy()
        {
            // Removes the restart handler so FractalManager no longer holds this engine.
            FractalManager.GeometryChanged -= restartHandler;
            FractalManager.PaletteChanged -= restartHandler;
            GL.DeleteProgram(iterateProgram);
            GL.DeleteProgram(plotProgram);
            GL.DeleteProgram(toneMapProgram);
            GL.DeleteTextures(2, pointTextures);
            GL.DeleteTexture(branchTexture);
            GL.DeleteTexture(paletteTexture);
            GL.DeleteFramebuffer(pointFramebuffer);
            GL.DeleteBuffer(vertexBuffer);
        }

        public override void Iterate()
        {
            if (restart)
                Restart();
            // The seed changes on every step so the shader's hash gives new random numbers.
            seed++;
            MovePoints();
            // Steps 1 to 20 only move the points; step 21 is the first one plotted.
            if (++iterations > WarmUp)
                PlotPoints();
        }

        public override void RenderFractal()
        {
            // Draws into the default framebuffer at the view's size.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            GL.Viewport(0, 0, xRes, yRes);
            GL.UseProgram(toneMapProgram);
            Bind(toneMapProgram, "accumulation", 0, accumulationTexture);
            GL.Uniform1(GL.GetUniformLocation(toneMapProgram, "brightness"), FractalManager.Brightness);
            GL.Uniform1(GL.GetUniformLocation(toneMapProgram, "gamma"), FractalManager.Gamma);
            // The reference density grows with the points plotted per pixel, so the picture keeps
            // its brightness while it fills in.
            GL.Uniform1(GL.GetUniformLocation(toneMapProgram, "reference"), 20f * plotted / (xRes * yRes) + 1f);
            // The full-view quad runs the tone map once per pixel. After 100 plotted steps in a
            // 1280×720 view, plotted is 6,553,600 over 921,600 pixels, so reference is about
            // 20·7.11 + 1 ≈ 143.
            DrawQuad();
        }

        public override string GetPerformanceMessage()
        {
            double seconds = clock.Elapsed.TotalSeconds;
            // Both plotted and the clock are reset in Restart, so the rate counts only plotted
            // points since then; the check avoids dividing by zero before any time has passed.
            return string.Format("{0:N0} points plotted per second", seconds > 0 ? plotted / seconds : 0);
        }

        /// <summary>
        /// Starts the chaos game again from random points with the current fractal and palette.
        /// </summary>
        void Restart()
        {
            restart = false;
            var branches = FractalManager.Branches;
            // Each branch takes BranchTexels·4 = 28 floats, so three branches give 84.
            branchData = new float[branches.Count * BranchTexels * 4];
            float totalWeight = 0;
            for (int b = 0; b < branches.Count; b++)
            {
                Branch branch = branches[b];
                Affine2D m = branch.Transform;
                // A running sum, so each row holds the weight of all branches up to it and the
                // last row holds the total that the shaders scale the pick by. Weights 1 and 3 are
                // stored as 1 and 4.
                totalWeight += branch.Weight;
                float[] row = { totalWeight, branch.ColorWeight, branch.Color.X, branch.Color.Y,
                    m.M0, m.M1, m.M2, m.M3, m.Tx, m.Ty };
                row.CopyTo(branchData, b * BranchTexels * 4);
                // Factors start at texel 3 (float 12) of the row, each at its enum number, so the
                // 15 fill texels 3 to 6 with one slot left at zero.
                foreach (FactorType f in Enum.GetValues(typeof(FactorType)))
                    branchData[(b * BranchTexels + 3) * 4 + (int)f] = branch.GetFactor(f);
            }
            // A texture BranchTexels wide with one row per branch, which the shader reads as
            // branch(texel, b).
            Upload(branchTexture, BranchTexels, branches.Count, branchData);

            Bitmap palette = FractalManager.Palette;
            // A 32bpp ARGB bitmap's bytes lie in memory as B, G, R, A, which is why the upload
            // uses the Bgra format.
            BitmapData bits = palette.LockBits(new Rectangle(Point.Empty, palette.Size), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            GL.BindTexture(TextureTarget.Texture2D, paletteTexture);
            SetNearest();
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, palette.Width, palette.Height, 0, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, bits.Scan0);
            palette.UnlockBits(bits);

            // x and y start in [-1, 1), and u and v start in [0, 1).
            for (int i = 0; i < points.Length; i++)
                points[i] = (float)(i % 4 < 2 ? 2 * random.NextDouble() - 1 : random.NextDouble());
            // The points go into the current texture, which the next MovePoints reads.
            UploadPoints();

            // Clears the accumulation to zero colour and zero hits.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, accumulationFramebuffer);
            GL.ClearColor(0f, 0f, 0f, 0f);
            GL.Clear(ClearBufferMask.ColorBufferBit);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            seed = (uint)random.Next();
            // The counters and clock restart so that the rate and the reference begin from zero.
            iterations = 0;
            plotted = 0;
            clock.Reset();
            clock.Start();
        }

        /// <summary>
        /// Moves every point one step of the chaos game.
        /// </summary>
        protected virtual void MovePoints()
        {
            // GL leaves it undefined to sample a texture while rendering into it, so the pass
            // writes to the other texture.
            Attach(pointFramebuffer, pointTextures[1 - current]);
            // The viewport matches the point texture, so there is one fragment per point.
            GL.Viewport(0, 0, PointSide, PointSide);
            GL.UseProgram(iterateProgram);
            Bind(iterateProgram, "points", 0, pointTextures[current]);
            Bind(iterateProgram, "branches", 1, branchTexture);
            // For example, 84 floats / 28 gives 3 branches.
            GL.Uniform1(GL.GetUniformLocation(iterateProgram, "branchCount"), branchData.Length / (BranchTexels * 4));
            GL.Uniform1(GL.GetUniformLocation(iterateProgram, "seed"), seed);
            DrawQuad();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            // The texture just written now holds the latest points.
            current = 1 - current;
        }

        /// <summary>
        /// Hands the points, as the CPU holds them, to the plotting pass.
        /// </summary>
        protected void UploadPoints()
        {
            // Goes to the current texture, the one PlotPoints reads.
            Upload(pointTextures[current], PointSide, PointSide, points);
        }

        void PlotPoints()
        {
            // The inverse camera takes fractal space to the view's [-1, 1] square, which is kept
            // square inside a view of another shape.
            Affine2D view = FractalManager.CameraTransform.Inverse();
            // side keeps the [-1, 1] square square: an 800×600 view gets aspect (0.75, 1), which
            // is a 600×600 square across the middle.
            float side = Math.Min(xRes, yRes);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, accumulationFramebuffer);
            GL.Viewport(0, 0, xRes, yRes);
            GL.UseProgram(plotProgram);
            Bind(plotProgram, "points", 0, pointTextures[current]);
            Bind(plotProgram, "palette", 1, paletteTexture);
            GL.Uniform4(GL.GetUniformLocation(plotProgram, "camera"), view.M0, view.M1, view.M2, view.M3);
            GL.Uniform2(GL.GetUniformLocation(plotProgram, "cameraShift"), view.Tx, view.Ty);
            GL.Uniform2(GL.GetUniformLocation(plotProgram, "aspect"), side / xRes, side / yRes);
            GL.Enable(EnableCap.Blend);
            // Additive blending sums each point's colour, and its alpha of 1, into the pixel.
            GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.One);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);
            GL.EnableClientState(ArrayCap.VertexArray);
            // While the vertex buffer is bound, the pointer is an offset into it, here its start.
            GL.VertexPointer(2, VertexPointerType.Float, 0, IntPtr.Zero);
            GL.DrawArrays(PrimitiveType.Points, 0, PointCount);
            GL.DisableClientState(ArrayCap.VertexArray);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.Disable(EnableCap.Blend);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            // Counts every point, whether or not it lands inside the view.
            plotted += PointCount;
        }

        /// <summary>
        /// Covers the whole viewport, then unbinds the program, so callers select their program
        /// before they bind textures and set uniforms.
        /// </summary>
        static void DrawQuad()
        {
            GL.Begin(PrimitiveType.Quads);
            GL.Vertex2(-1f, -1f);
            GL.Vertex2(1f, -1f);
            GL.Vertex2(1f, 1f);
            GL.Vertex2(-1f, 1f);
            GL.End();
            GL.UseProgram(0);
        }

        /// <summary>
        /// Uniform1 sets the uniform of the program in use, so callers call UseProgram first.
        /// </summary>
        static void Bind(int program, string name, int unit, int texture)
        {
            GL.ActiveTexture(TextureUnit.Texture0 + unit);
            GL.BindTexture(TextureTarget.Texture2D, texture);
            GL.Uniform1(GL.GetUniformLocation(program, name), unit);
        }

        /// <summary>
        /// Leaves the framebuffer bound for the pass that follows.
        /// </summary>
        static void Attach(int framebuffer, int texture)
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, texture, 0);
        }

        /// <summary>
        /// Mipmaps are never made, and the default minifying filter uses them, which would leave
        /// the texture incomplete.
        /// </summary>
        static void SetNearest()
        {
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        }

        static int CreateTexture(int width, int height)
        {
            int texture = GL.GenTexture();
            // Null data reserves storage without contents.
            Upload(texture, width, height, null);
            return texture;
        }

        static void Upload(int texture, int width, int height, float[] data)
        {
            GL.BindTexture(TextureTarget.Texture2D, texture);
            SetNearest();
            // Every float texture is 32-bit float RGBA, so points, branch rows and the
            // accumulation keep full precision; data holds width·height·4 floats.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba32f, width, height, 0, OpenTK.Graphics.OpenGL.PixelFormat.Rgba, PixelType.Float, data);
        }

        static int CreateProgram(string vertexSource, string fragmentSource)
        {
            int program = GL.CreateProgram();
            // Each shader is compiled, checked, attached and then flagged for deletion; GL keeps
            // it alive while the program holds it.
            foreach (var source in new[] { Tuple.Create(ShaderType.VertexShader, vertexSource), Tuple.Create(ShaderType.FragmentShader, fragmentSource) })
            {
                int shader = GL.CreateShader(source.Item1);
                GL.ShaderSource(shader, source.Item2);
                GL.CompileShader(shader);
                int status;
                GL.GetShader(shader, ShaderParameter.CompileStatus, out status);
                if (status == 0)
                    throw new InvalidOperationException(GL.GetShaderInfoLog(shader));
                GL.AttachShader(program, shader);
                GL.DeleteShader(shader);
            }
            GL.LinkProgram(program);
            return program;
        }
    }
}
