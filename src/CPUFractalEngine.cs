/*
 * Keeps one OpenGL pixel-unpack buffer as this engine's only resource. Allocate creates and sizes
 * it, IsAllocated reports whether it exists, and Deallocate deletes it and resets the handle so
 * the engine can be allocated again. Iterate and Destroy do no work, GetPerformanceMessage returns
 * an empty string, and RenderFractal sends four fixed points, each with its own texture coordinate
 * on unit 0.
 */
namespace Fractron2
{
	using System;
	
	using OpenTK;
	using OpenTK.Graphics;
	using OpenTK.Graphics.OpenGL;
	
	using MTUtil;

    /// <summary>
    /// This fractal engine runs on the CPU. It hasn't been maintained much.
    /// </summary>
    internal class CPUFractalEngine : FractalEngine
    {
        /// <summary>
        /// Zero is the "no buffer" marker that IsAllocated and Deallocate test, since OpenGL never
        /// hands out zero as a buffer name.
        /// </summary>
        uint outputBufferID = 0;

        public override bool IsAllocated()
        {
            return outputBufferID != 0;
        }

        public override void Allocate(int xRes, int yRes)
        {
            GL.GenBuffers(1, out outputBufferID);
            GL.BindBuffer(BufferTarget.PixelUnpackBuffer, outputBufferID);
            // Reserves four bytes per pixel with no initial data; for 640x480 that is 1,228,800
            // bytes. The unbind that follows clears the unpack binding so later pixel uploads read
            // from client memory again.
            GL.BufferData(BufferTarget.PixelUnpackBuffer, (IntPtr)(sizeof(int) * xRes * yRes), IntPtr.Zero, BufferUsageHint.StreamDraw);
            GL.BindBuffer(BufferTarget.PixelUnpackBuffer, 0);
        }

        public override void Deallocate()
        {
            if (outputBufferID != 0)
            {
                GL.DeleteBuffers(1, ref outputBufferID);
                outputBufferID = 0;
            }
        }

        public override void Destroy()
        {
        }
        
        public override void Iterate()
        {
        }

        public override void RenderFractal()
        {
            GL.Begin(BeginMode.Points);
            GL.MultiTexCoord4(TextureUnit.Texture0, 0f, 0f, 0f, 0f);
            GL.Vertex2(0f, 1f);
            GL.MultiTexCoord4(TextureUnit.Texture0, 1f, 0f, 0f, 0f);
            GL.Vertex2(2f, 2f);
            GL.MultiTexCoord4(TextureUnit.Texture0, 2f, 0f, 0f, 0f);
            GL.Vertex2(3f, 3f);
            GL.MultiTexCoord4(TextureUnit.Texture0, 1f, 1f, 0f, 0f);
            GL.Vertex2(4f, 0f);
            GL.End();
        }
        
        public override string GetPerformanceMessage()
        {
            return "";
        }
    }
}
