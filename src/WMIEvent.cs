using System;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;

namespace GPUOC_APP
{
    /// <summary>
    /// Watches WMI for sleep, resume, power source and shutdown events, writes the commands and
    /// icon state that the hotkey program reads, and runs the overclock tool. The events are
    /// raised on WMI's thread.
    /// </summary>
    class WMIEvent
    {
        private ManagementEventWatcher powerWatcher;
        private ManagementEventWatcher closeWatcher;

        public event SleepEventHandler SleepEvent;

        public event UpdateEventHandler UpdateEvent;

        public event CloseEventHandler CloseEvent;

        public WMIEvent()
        {
            powerWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_PowerManagementEvent"));
            powerWatcher.EventArrived += new EventArrivedEventHandler(powerWatcher_EventArrived);
            powerWatcher.Start();

            closeWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ComputerShutdownEvent"));
            closeWatcher.EventArrived += new EventArrivedEventHandler(closeWatcher_EventArrived);
            closeWatcher.Start();
        }

        /// <summary>
        /// EventType 4 is entering suspend, 7 resume from suspend and 10 a power status change (AC
        /// or battery); other types raise nothing.
        /// </summary>
        void powerWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            switch (Convert.ToInt32(e.NewEvent["EventType"]))
            {
                case 4:
                    if (this.SleepEvent != null) this.SleepEvent(true);
                    break;
                case 7:
                    if (this.SleepEvent != null) this.SleepEvent(false);
                    break;
                case 10:
                    if (this.UpdateEvent != null) this.UpdateEvent();
                    break;
            }
        }

        /// <summary>
        /// Log off or shut down.
        /// </summary>
        void closeWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if (this.CloseEvent != null)
            {
                this.CloseEvent();
            }
        }

        public void SetCommand2Outlog(string cmd)
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "Outlog", cmd);
        }

        /// <summary>
        /// 0: no offset set, 1: offsets set.
        /// </summary>
        public void UpdateGPUOCIcon(int status)
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOCIcon", status.ToString());
        }

        /// <summary>
        /// Runs file by its bare name with no window and waits for it to end, so that calls run in
        /// order. A missing file throws.
        /// </summary>
        public void FileExec(string file, string arg)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arg);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
            }
        }

        public delegate void SleepEventHandler(bool status);

        public delegate void UpdateEventHandler();

        public delegate void CloseEventHandler();
    }
}
