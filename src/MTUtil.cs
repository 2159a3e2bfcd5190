namespace MTUtil
{
    /// <summary>
    /// Small helpers shared by every part of the program.
    /// </summary>
    public static class Util
    {
        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }
    }

    /// <summary>
    /// A 2D vector. Public fields so that XmlSerializer writes it with the fractal.
    /// </summary>
    public struct Vec2
    {
        public float X;
        public float Y;

        public Vec2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// A 2D affine map. A row vector (x, y, 1) is multiplied by the rows
    /// (M0 M1 0) (M2 M3 0) (Tx Ty 1).
    /// </summary>
    public struct Affine2D
    {
        public float M0, M1, M2, M3, Tx, Ty;

        public Affine2D(float m0, float m1, float m2, float m3, float tx, float ty)
        {
            M0 = m0; M1 = m1; M2 = m2; M3 = m3; Tx = tx; Ty = ty;
        }

        public Affine2D Inverse()
        {
            float det = M0 * M3 - M1 * M2;
            float i0 = M3 / det, i1 = -M1 / det, i2 = -M2 / det, i3 = M0 / det;
            return new Affine2D(i0, i1, i2, i3, -(Tx * i0 + Ty * i2), -(Tx * i1 + Ty * i3));
        }
    }
}
