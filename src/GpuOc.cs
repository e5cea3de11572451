using System;
using System.Diagnostics;
using System.Linq;

namespace Bt_Wpf
{
    /// <summary>
    /// Counts the GPUs and reads their clocks and temperature through nvidia-smi, and reads the
    /// overclock limits of the selected GPU through gpuoccontrol.exe. Both tools are run by their
    /// bare names, so Windows looks beside the exe first, then on PATH.
    /// </summary>
    class GpuOc
    {
        private int GPUCount = 0;
        private int GpuIndex = 0;
        private string Core_Max;
        private string Core_Min;
        private string Memory_Max;
        private string Memory_Min;

        public int GetGPUCount
        {
            get { return this.GPUCount; }
        }
        public string Get_Core_Max
        {
            get { return this.Core_Max; }
        }
        public string Get_Core_Min
        {
            get { return this.Core_Min; }
        }
        public string Get_Memory_Max
        {
            get { return this.Memory_Max; }
        }
        public string Get_Memory_Min
        {
            get { return this.Memory_Min; }
        }

        /// <summary>
        /// nvidia-smi -L prints a line a GPU. A failed run leaves the count at 0.
        /// </summary>
        public void InitOc()
        {
            try
            {
                this.GPUCount = RunTool("nvidia-smi", "-L").Split('\n').Count(line => line.Trim() != "");
            }
            catch
            {
                this.GPUCount = 0;
            }
        }

        /// <summary>
        /// A reading that is not a number ([N/A]) or a failed run gives 0; the name is never null.
        /// </summary>
        public GPUInfo GetGpuInfo(int gpuIndex)
        {
            GPUInfo GI = new GPUInfo();
            GI.gpu_name = "";
            try
            {
                string[] fields = RunTool("nvidia-smi", "-i " + gpuIndex + " --query-gpu=clocks.gr,clocks.mem,temperature.gpu,name --format=csv,noheader,nounits").Trim().Split(new[] { ',' }, 4);
                int.TryParse(fields[0].Trim(), out GI.freq_new);
                int.TryParse(fields[1].Trim(), out GI.freq_M_new);
                int.TryParse(fields[2].Trim(), out GI.Temp_new);
                GI.gpu_name = fields[3].Trim();
            }
            catch
            {
            }
            return GI;
        }

        /// <summary>
        /// Selects the GPU; the Get_* values describe it after the next RunReadOCinfo.
        /// </summary>
        public void SwitchGpu(int gpuIndex)
        {
            this.GpuIndex = gpuIndex;
        }

        /// <summary>
        /// gpuoccontrol.exe prints one line: core max^core min^memory max^memory min. A failed run
        /// throws.
        /// </summary>
        public void RunReadOCinfo()
        {
            string[] fields = RunTool("gpuoccontrol.exe", this.GpuIndex + "_r").Trim().Split('^');
            this.Core_Max = fields[0];
            this.Core_Min = fields[1];
            this.Memory_Max = fields[2];
            this.Memory_Min = fields[3];
        }

        /// <summary>
        /// Runs the tool with no window, waits for it to end and returns what it printed. A tool
        /// that cannot start or ends with a non-zero code throws.
        /// </summary>
        private static string RunTool(string file, string arg)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arg);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(file + " " + arg + " ended with code " + process.ExitCode);
                }
                return output;
            }
        }
    }
}
