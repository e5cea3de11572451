/*
 * Tests GpuOc by putting a stubs folder first on PATH and writing a two-row GPU table to a temp
 * file named by the GPU_TABLE variable; each assertion matches a row of that table. The
 * constructor sets this up before every test, and each test builds its own GpuOc.
 */
using System;
using System.IO;
using Xunit;

namespace Bt_Wpf.Tests
{
    /// <summary>
    /// GpuOc through the stand-ins in stubs/ (first on PATH) and a two-GPU table. GPU 0 has no
    /// clock readings ([N/A]).
    /// </summary>
    public class GpuOcTests
    {
        public GpuOcTests()
        {
            string stubs = AppContext.BaseDirectory;
            // Climbs one parent folder per pass from the test output folder until one holds a
            // stubs folder.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            {
                stubs = Path.GetDirectoryName(stubs);
            }
            stubs = Path.Combine(stubs, "stubs");
            string path = Environment.GetEnvironmentVariable("PATH");
            // xUnit builds a new instance for every test, so this check keeps PATH from gaining
            // another copy of stubs each time.
            if (!path.StartsWith(stubs))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            }
            string table = Path.Combine(Path.GetTempPath(), "Bt_Wpf.Tests.gpus.csv");
            // Row order gives the index: the first data row is GPU 0, the second GPU 1.
            File.WriteAllText(table,
                "name,clocks.gr,clocks.mem,temperature.gpu,core_max,core_min,memory_max,memory_min\n" +
                "NVIDIA GeForce RTX 3060 Laptop GPU,[N/A],[N/A],45,200,-200,1000,-500\n" +
                "NVIDIA GeForce RTX 4090,2520,10501,61,700,-700,300,-300\n");
            Environment.SetEnvironmentVariable("GPU_TABLE", table);
        }

        [Fact]
        public void InitOcCountsGpusAndGetGpuInfoReadsTheSecond()
        {
            GpuOc gpu = new GpuOc();
            gpu.InitOc();
            GPUInfo GI = gpu.GetGpuInfo(1);

            Assert.Equal(2, gpu.GetGPUCount);
            Assert.Equal(2520, GI.freq_new);
            Assert.Equal(10501, GI.freq_M_new);
            Assert.Equal(61, GI.Temp_new);
            Assert.Equal("NVIDIA GeForce RTX 4090", GI.gpu_name);
        }

        [Fact]
        public void RunReadOCinfoReadsTheLimitsOfTheSelectedGpu()
        {
            GpuOc gpu = new GpuOc();
            // Reading GPU 0 first shows that the second read replaces every limit with GPU 1's row
            // (700, -700, 300, -300).
            gpu.SwitchGpu(0);
            gpu.RunReadOCinfo();
            gpu.SwitchGpu(1);
            gpu.RunReadOCinfo();

            Assert.Equal("700", gpu.Get_Core_Max);
            Assert.Equal("-700", gpu.Get_Core_Min);
            Assert.Equal("300", gpu.Get_Memory_Max);
            Assert.Equal("-300", gpu.Get_Memory_Min);
        }

        [Fact]
        public void ReadingThatIsNotANumberGivesZero()
        {
            // "[N/A]" fails int.TryParse, leaving 0, while the temperature 45 still parses.
            GPUInfo GI = new GpuOc().GetGpuInfo(0);

            Assert.Equal(0, GI.freq_new);
            Assert.Equal(0, GI.freq_M_new);
            Assert.Equal(45, GI.Temp_new);
        }
    }
}
