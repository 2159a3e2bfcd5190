/*
 * Sets the life cycle every engine follows: it is made with a GL context current, then Allocate
 * sizes it to the view, then Iterate and RenderFractal run while it is allocated. Deallocate comes
 * before any new size, and Dispose comes at the end.
 */
namespace Fractron2
{
    using System;
    using System.Collections.Generic;

    using OpenTK.Graphics.OpenGL;

    /// <summary>
    /// The base of the rendering engines. An engine draws into the OpenGL context that is current
    /// when it is called.
    /// </summary>
    public abstract class FractalEngine : IDisposable
    {
        public abstract bool IsAllocated();
        public abstract void Allocate(int xRes, int yRes);
        public abstract void Deallocate();
        public abstract void Destroy();
        public abstract void Iterate();
        public abstract void RenderFractal();
        public abstract string GetPerformanceMessage();

        public virtual string GetDeviceName()
        {
            return GL.GetString(StringName.Renderer);
        }

        public virtual IEnumerable<InfoEntry> GetDeviceInfo()
        {
            int maxTextureSize;
            GL.GetInteger(GetPName.MaxTextureSize, out maxTextureSize);
            return new InfoEntry[] {
                new InfoEntry("Vendor", GL.GetString(StringName.Vendor)),
                new InfoEntry("OpenGL", GL.GetString(StringName.Version)),
                new InfoEntry("GLSL", GL.GetString(StringName.ShadingLanguageVersion)),
                new InfoEntry("Max Texture", maxTextureSize) };
        }

        /// <summary>
        /// Frees the size-bound objects first, then the rest; the GL context must be current, as
        /// MainForm makes it before disposing.
        /// </summary>
        public void Dispose()
        {
            Deallocate();
            Destroy();
        }
    }
}
