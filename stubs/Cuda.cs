// A stand-in for the CUDA device library, for machines with no CUDA device. It is not a GPU: its
// one Device runs each kernel that it is given over the threads asked for on the CPU's cores.
namespace Cuda
{
    using System;
    using System.Threading.Tasks;

    public class Device
    {
        public static Device[] GetDevices()
        {
            return new Device[] { new Device() };
        }

        public string Name
        {
            get { return "CUDA stand-in on the CPU"; }
        }

        public int MultiprocessorCount
        {
            get { return Environment.ProcessorCount; }
        }

        // The CPU's clock, device memory, registers and shared memory are not known to the
        // stand-in, which reports them as zero.
        public int ClockRate_mhz
        {
            get { return 0; }
        }

        public long TotalMemory
        {
            get { return 0; }
        }

        public int Registers
        {
            get { return 0; }
        }

        public int SharedMemory
        {
            get { return 0; }
        }

        /// <summary>
        /// Runs kernel(i) for every thread index i from 0 to threads - 1 and returns when all are done.
        /// </summary>
        public void Launch(int threads, Action<int> kernel)
        {
            Parallel.For(0, threads, kernel);
        }
    }
}
