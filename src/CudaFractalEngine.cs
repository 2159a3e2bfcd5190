/*
 * Runs each chaos-game step through the device's Launch, which calls MovePoint once per point on
 * the points array, then uploads the result so the inherited plot and tone-map passes draw it.
 * MovePoint reads the branch table and seed that the base engine's Restart and Iterate prepare. It
 * repeats the iteration shader's choice of branch, its variations and its colour blend.
 */
namespace Fractron2
{
    using System;
    using System.Collections.Generic;

    using Cuda;

    /// <summary>
    /// Runs the chaos game as a kernel on a CUDA device, one thread per point, and shows the points
    /// through the OpenGL engine's plotting and tone map.
    /// </summary>
    public class CudaFractalEngine : OpenGLFractalEngine
    {
        /// <summary>
        /// Enum values in declaration order; MovePoint walks them and uses each value's number as
        /// the offset of its factor within the branch row.
        /// </summary>
        static readonly Array factorTypes = Enum.GetValues(typeof(FactorType));
        readonly Device device;

        public CudaFractalEngine() : this(FirstDevice())
        {
        }

        CudaFractalEngine(Device device)
        {
            this.device = device;
        }

        // Called before the OpenGL engine's constructor, so that no GL objects are made when
        // there is no device.
        static Device FirstDevice()
        {
            Device[] devices = Device.GetDevices();
            if (devices.Length == 0)
                throw new InvalidOperationException("No CUDA device was found.");
            return devices[0];
        }

        public override string GetDeviceName()
        {
            return device.Name;
        }

        public override IEnumerable<InfoEntry> GetDeviceInfo()
        {
            // The shifts change bytes into larger units: TotalMemory >> 20 gives megabytes
            // (2147483648 bytes gives 2048) and SharedMemory >> 10 gives kilobytes.
            return new InfoEntry[] {
                new InfoEntry("Cores", device.MultiprocessorCount + " multiprocessors"),
                new InfoEntry("Speed", device.ClockRate_mhz + " Mhz"),
                new InfoEntry("Memory", (device.TotalMemory >> 20) + " Mb"),
                new InfoEntry("Registers", device.Registers + " per multiprocessor"),
                new InfoEntry("Shared Memory", (device.SharedMemory >> 10) + " Kb per multiprocessor") };
        }

        protected override void MovePoints()
        {
            // Each call writes only its own point's four floats. The upload then puts the moved
            // points into the current texture, which the plot pass reads; unlike the base engine,
            // no texture swap takes place.
            device.Launch(PointCount, MovePoint);
            UploadPoints();
        }

        // The same hash as the OpenGL engine's iteration shader.
        static uint Hash(uint x)
        {
            x ^= x >> 16;
            x *= 0x7feb352d;
            x ^= x >> 15;
            x *= 0x846ca68b;
            return x ^ (x >> 16);
        }

        /// <summary>
        /// The kernel: one step of the chaos game for point i.
        /// </summary>
        void MovePoint(int i)
        {
            const int rowLength = BranchTexels * 4;
            // Rows are 28 floats: 0 cumulative weight, 1 colour weight, 2 and 3 colour, 4 to 7
            // matrix, 8 and 9 shift, 12 onward the factors; count is the number of branches.
            int count = branchData.Length / rowLength;
            // Mixing the point index with the hashed seed gives each point its own number on each
            // step, since Iterate raises the seed before every step.
            uint h = Hash((uint)i ^ Hash(seed));
            // pick is the top 24 bits of h scaled to [0, 1), times the last row's cumulative
            // weight, which is the total. The loop stops at the first row whose cumulative weight
            // exceeds pick, or at the last row: with weights 1 and 3 (stored as 1 and 4), pick 2.5
            // passes row 0 and lands on row 1.
            float pick = (h >> 8) / 16777216f * branchData[(count - 1) * rowLength];
            int o = 0;
            while (o < (count - 1) * rowLength && branchData[o] <= pick)
                o += rowLength;

            float x = points[4 * i], y = points[4 * i + 1];
            // Row-vector affine map: q = (x·m0 + y·m2 + tx, x·m1 + y·m3 + ty).
            double qx = x * branchData[o + 4] + y * branchData[o + 6] + branchData[o + 8];
            double qy = x * branchData[o + 5] + y * branchData[o + 7] + branchData[o + 9];
            // The tiny term keeps r2 and r above zero, so the variations that divide by them stay
            // finite at the origin; Atan2 takes (qx, qy) in the same order as the shader's atan.
            double r2 = qx * qx + qy * qy + 1e-10, r = Math.Sqrt(r2), t = Math.Atan2(qx, qy);
            // omega is 0 or π from one bit of a second hash, and it picks one of the two square
            // roots in the Julia case.
            double p0 = Math.Sin(t + r), p1 = Math.Cos(t - r), omega = Math.PI * (Hash(h) & 1);
            double px = 0, py = 0;
            foreach (FactorType f in factorTypes)
            {
                double factor = branchData[o + 12 + (int)f], vx, vy;
                // A zero factor adds nothing, so its variation is not computed.
                if (factor == 0)
                    continue;
                switch (f)
                {
                    case FactorType.Linear: vx = qx; vy = qy; break;
                    case FactorType.Sinusoidal: vx = Math.Sin(qx); vy = Math.Sin(qy); break;
                    case FactorType.Spherical: vx = qx / r2; vy = qy / r2; break;
                    case FactorType.Swirl:
                        vx = qx * Math.Sin(r2) - qy * Math.Cos(r2);
                        vy = qx * Math.Cos(r2) + qy * Math.Sin(r2);
                        break;
                    case FactorType.Horseshoe: vx = (qx - qy) * (qx + qy) / r; vy = 2 * qx * qy / r; break;
                    case FactorType.Polar: vx = t / Math.PI; vy = r - 1; break;
                    case FactorType.Handkerchief: vx = r * p0; vy = r * p1; break;
                    case FactorType.Heart: vx = r * Math.Sin(t * r); vy = -r * Math.Cos(t * r); break;
                    case FactorType.Disc: vx = t / Math.PI * Math.Sin(Math.PI * r); vy = t / Math.PI * Math.Cos(Math.PI * r); break;
                    case FactorType.Spiral: vx = (Math.Cos(t) + Math.Sin(r)) / r; vy = (Math.Sin(t) - Math.Cos(r)) / r; break;
                    case FactorType.Hyperbolic: vx = Math.Sin(t) / r; vy = r * Math.Cos(t); break;
                    case FactorType.Diamond: vx = Math.Sin(t) * Math.Cos(r); vy = Math.Cos(t) * Math.Sin(r); break;
                    case FactorType.Ex:
                        vx = r * (p0 * p0 * p0 + p1 * p1 * p1);
                        vy = r * (p0 * p0 * p0 - p1 * p1 * p1);
                        break;
                    case FactorType.Julia:
                        vx = Math.Sqrt(r) * Math.Cos(t / 2 + omega);
                        vy = Math.Sqrt(r) * Math.Sin(t / 2 + omega);
                        break;
                    // Every other FactorType has its own case, so only Lorentz comes here; the
                    // floor keeps the divisor nonzero when r2 is 1.
                    default:
                        double lorentz = 1 / Math.Sqrt(Math.Max(Math.Abs(1 - r2), 1e-10));
                        vx = qx * lorentz;
                        vy = qy * lorentz;
                        break;
                }
                px += factor * vx;
                py += factor * vy;
            }
            points[4 * i] = (float)px;
            points[4 * i + 1] = (float)py;
            // The colour moves toward the branch colour by the colour weight, as mix does in the
            // shader: u 0.2, target 0.8 and weight 0.5 give 0.5.
            points[4 * i + 2] += (branchData[o + 2] - points[4 * i + 2]) * branchData[o + 1];
            points[4 * i + 3] += (branchData[o + 3] - points[4 * i + 3]) * branchData[o + 1];
        }
    }
}
