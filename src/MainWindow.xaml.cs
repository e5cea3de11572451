/*
 * Runs as a hidden WPF window that links a Bluetooth server, where a tablet connects, to GPU
 * overclock settings, WMI events and registry values under HKCU\Software\hotkey. The constructor
 * exits if another copy is running, hides the window, wires the BtServer and WMIEvent handlers and
 * starts Bluetooth listening. Tablet messages are marshalled onto the UI thread and dispatched by
 * the code before their first '^'. P0 starts a one-second timer that pushes GPU clocks and
 * temperature, P2 sends the stored offsets and limits, and S2 validates and applies new offsets.
 * Replies are '^'-separated strings, and the GPU limits must be read with SwitchGpu then
 * RunReadOCinfo before use.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using System.Windows;
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Threading;
using System.Linq;
using Registry = Microsoft.Win32.Registry;
using System.Management;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Runtime.InteropServices.ComTypes;
using Windows.Networking.Sockets;

using System.Windows.Media.Animation;

namespace Bt_Wpf
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    /// 

    /*********************/
    public struct GPUInfo
    {
        /// <summary>
        /// CallGpuInfo replaces a zero in either frequency with a fixed value before the data is
        /// sent.
        /// </summary>
        public int freq_new;              //頻率
        public int freq_M_new;            //頻率
        public int Temp_new;             //溫度
        public string gpu_name;
    };

    /*********************/


    public partial class MainWindow : Window
    {
        SystemInfo _SystemInfo;
        //********************************//

         private BtServer myServer = new BtServer();
         /// <summary>
         /// The interval is set to one second in the constructor, and each tick sends GPU info. P0
         /// and the system info button start it; P2, onResume, onPause, sleep and a non-1
         /// BtSrvEvent status stop it.
         /// </summary>
         private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        GPUOC_APP.WMIEvent SetWMI;
        /// <summary>
        /// Holds one selected GPU at a time. The Get_Core/Get_Memory limits describe whichever GPU
        /// was last passed to SwitchGpu and then refreshed by RunReadOCinfo.
        /// </summary>
        GpuOc gpu = new GpuOc();

        //********************************//
        public MainWindow()
        {
            InitializeComponent();

            // Runs first so that a duplicate instance exits before it touches the registry or
            // Bluetooth.
            PrevInstance();
            // The window stays hidden, so the app works only through the tablet, WMI events and
            // the timer.
            this.Hide();
            SetWMI = new GPUOC_APP.WMIEvent();
            
            //****************************//
            gpu.InitOc();
            // Handlers are attached before StartNotify and SetListenStart below, so events raised
            // once listening begins reach them.
            myServer.ConnectStatusEvent += new BtServer.ConnectStatusHandler(MyServer_ConnectStatusEvent);
            myServer.ReceiveEvent += new BtServer.ReceiveHandler(MyServer_ReceiveEvent);
            myServer.BtSrvEvent += new BtServer.BtSrvHandler(MyServer_BtSrvEvent);
            dispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);

            /*添加WMI事件*/
            SetWMI.SleepEvent += new GPUOC_APP.WMIEvent.SleepEventHandler(SetWMI_SleepEvent);
            SetWMI.UpdateEvent += new GPUOC_APP.WMIEvent.UpdateEventHandler(SetWMI_UpdateEvent);
            SetWMI.CloseEvent += new GPUOC_APP.WMIEvent.CloseEventHandler(SetWMI_CloseEvent);
            //****************************//
            myServer.StartNotify();
            // Listening starts only if Bluetooth is available now. Otherwise a later BtSrvEvent
            // with status 1 starts it.
            if (myServer.GetBtStatus())
            {
                myServer.SetListenStart();
            }
            // Marks the app as running. Both close paths set this back to "0".
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FlexiAccessStatus", "1");
            SetWMI.SetCommand2Outlog("Arg300^1");
        }


        #region App Function //=============
        //=========================//
        private void SendVersion()
        {
            // Reads the version key of section [info] in oem.ini beside the executable. The "null"
            // default, returned when the file or key is missing, suppresses the reply; for
            // example, version=1.2 sends "CCVersion^1.2".
            int bufferSize = 255;
            StringBuilder version = new StringBuilder(bufferSize);
            string defaultValue = "null";
            string app_path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            GetPrivateProfileString("info", "version", defaultValue, version, bufferSize, app_path + "\\oem.ini");
            if (version.ToString() != "null")
            {
                myServer.SendMessage("CCVersion^" + version.ToString());
            }
        }
        //---------------------------------//
        private int _PageIndex = 0;

        //---------------------------------//
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retStr, int bufferSize, string filePath);
        #endregion
        //---------------------------------//
        private void SetWMI_CloseEvent()
        {
            // Performs the same steps as Window_Closing, then ends the process at once with exit
            // code 0.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FlexiAccessStatus", "0");
            SetWMI.SetCommand2Outlog("Arg300^0");
            myServer.SendMessage("CLOSE");
            Environment.Exit(0);
        }
        //---------------------------------//
        private void MyServer_BtSrvEvent(int status)
        {
            // Status 1 restarts listening. Any other value stops the periodic GPU sends.
            if (status == 1)
                myServer.SetListenStart();
            else
                dispatcherTimer.Stop();
        }
        #region Check prev app //==============
        //===============================//
        public void PrevInstance()
        {

            // The process list includes this process, so an upper bound above 0 means at least one
            // other copy with the same name is running.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).GetUpperBound(0) > 0)
            {
                Environment.Exit(Environment.ExitCode);
            }
        }

        #endregion
        //---------------------------------//
        private void SetWMI_UpdateEvent()
        {
            // Settings are resent only while the tablet shows the GPU clock page (P2).
            if (_PageIndex == 2) GetOcSetting();
        }
        //---------------------------------//
        private void SetWMI_SleepEvent(bool status)
        {
       
            // True means the system is going to sleep. On resume only "Resume" is sent and the
            // timer stays stopped until the tablet sends P0 again.
            if (status)
            {
                 dispatcherTimer.Stop();
                 myServer.SendMessage("Suspend");
            }
               
            else
                 myServer.SendMessage("Resume");
        }
        //---------------------------------//
        /*每秒發送GPU資訊至平板 */
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            SendGPUMsg(); 
        }
        //---------------------------------//
        /*連線結果回傳(主執行緒)*/
        private void MyServer_ReceiveEvent(string msg)
        {
            // Invoke blocks the calling thread until CheckMsg finishes on the UI thread, so
            // messages are handled one at a time and in arrival order.
            this.Dispatcher.Invoke(() =>
              {
                  CheckMsg(msg);
              });
        }
        private Windows.Networking.Sockets.StreamSocketInformation _socket = null;
        /*檢查平板訊息代碼*/
        private void CheckMsg(string msg)
        {
            // A message without '^' is taken whole as its code. Codes not listed below are
            // ignored.
            string code = msg.Split('^')[0];

            switch (code)
            {
                case "P0":
                    _PageIndex = 0;  //Mode
                    _socket = myServer.GetSocketInformation();
                    SendVersion();
                    // Page 0 is the only message code that restarts the one-second GPU info
                    // stream.
                    dispatcherTimer.Start();
                    break;

                case "P1":
                    _PageIndex = 1;  //Battery Mode
                    break;

                case "P2":
                    _PageIndex = 2;  //GPU Clock
                    // Stops periodic sends so they do not interleave with the settings reply on
                    // the GPU clock page.
                    dispatcherTimer.Stop();
                    GetOcSetting();
                    break;
                // Both lifecycle codes only stop the timer; nothing here restarts it apart from
                // P0.
                case "onResume":
                    dispatcherTimer.Stop();
                    break;
                case "onPause":
                    dispatcherTimer.Stop();
                    break;
                case "S2":
                    SetOC(msg);     //Set GPU Clock
                    break;
            }

        }
        #region 藍芽傳輸 //================================
        //===============================//
        /*監控是否連線成功(主執行緒) ***/
        private void MyServer_ConnectStatusEvent(string status)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Connect and disconnect are logged with different codes. Afterwards listening
                // restarts whenever the server does not report a disconnect status.
                if (status.Contains("Client Connected"))
                {
                    SetWMI.SetCommand2Outlog("Arg001^301");
                    
                }
                else if (status.Contains("Disconnected"))
                {
                    SetWMI.SetCommand2Outlog("Arg001^302");
                   
                }
                if (myServer.GetDisconnectStatus == false)
                {
                    myServer.SetListenStart();
                }
            });
        }
        //=================================//
        private void btn_start_Click(object sender, RoutedEventArgs e)
        {
            // Starts listening by hand, in the same way as the constructor and BtSrvEvent.
            myServer.SetListenStart();
        }

        private void btn_send_Click(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        #region System info //===============
        //================================//
        private void btn_systemInfo(object sender, RoutedEventArgs e)
        {
            // Starts the timer, so GPU info is sent every second even without a P0 from the
            // tablet.
            _SystemInfo = new SystemInfo();
            dispatcherTimer.Start();
        }
        #endregion
        
        #region GPU Clock //=================
        //================================//
        private void btn_sendoc_once_Click(object sender, RoutedEventArgs e)
        {
            // Sends a single GPU info message without touching the timer.
            SendGPUMsg();
        }
        //---------------------------------//
        private void SendGPUMsg()
        {
            // Builds "0^0^" plus GPU 0 fields, and appends "^" plus GPU 1 fields when two or more
            // GPUs exist, e.g. "0^0^1200^2500^65^name" for one GPU.
            int GPUcount = gpu.GetGPUCount;
            string viewStr = "0^0^" + CallGpuInfo(0);
            if (GPUcount >= 2)
            {
                viewStr = viewStr + "^" + CallGpuInfo(1);
            }  
            myServer.SendMessage(viewStr);
        }
        //---------------------------------//
        private string CallGpuInfo(int gpuIndex)
        {
            // A zero core clock becomes 135 and a zero memory clock becomes 405. Names containing
            // "980M" lose their last character, and the result is core^memory^temperature^name.
            GPUInfo GI = gpu.GetGpuInfo(gpuIndex);
            if (GI.freq_new == 0)
                GI.freq_new = 135;
            if (GI.freq_M_new == 0)
                GI.freq_M_new = 405;
            if (GI.gpu_name.Contains("980M")) GI.gpu_name = GI.gpu_name.Substring(0, GI.gpu_name.Length - 1);

            return GI.freq_new + "^" + GI.freq_M_new + "^" + GI.Temp_new + "^" + GI.gpu_name;
        }
        //---------------------------------//
        private void GetOcSetting()
        {
            string viewStr = "";
            string fanStatus = "0";
            string mStatus = "0";
            string coreStatus = "0";
            string ocStatus = "0";
            string Core_Max = "700";
            string Core_Min = "-700";
            string Memory_Max = "300";
            string Memory_Min = "-300";
            int GPUcount = gpu.GetGPUCount;

            try
            {
                gpu.SwitchGpu(0);
                gpu.RunReadOCinfo();

                // The fan offset is stored at half the tablet's scale, so it is doubled here;
                // SetOC halves it on the way in.
                fanStatus = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUFanOffset", "0").ToString();
                mStatus = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC_Freq", "0").ToString();
                coreStatus = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Freq", "0").ToString();
                fanStatus = Convert.ToString(Convert.ToInt32(fanStatus) * 2);
                ocStatus = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Status", "0").ToString();
                Core_Max = gpu.Get_Core_Max;
                Core_Min = gpu.Get_Core_Min;
                Memory_Max = gpu.Get_Memory_Max;
                Memory_Min = gpu.Get_Memory_Min;

                // Reply layout: 2^status^core^memory^fan^coreMax^coreMin^memMax^memMin. A second
                // GPU appends seven more fields in the same order without a fan value.
                viewStr = "2^" + ocStatus + "^" + coreStatus + "^" + mStatus + "^" + fanStatus + "^" + Core_Max + "^" + Core_Min + "^" + Memory_Max + "^" + Memory_Min;

                if (GPUcount >= 2)
                {
                    gpu.SwitchGpu(1);
                    gpu.RunReadOCinfo();
                    mStatus = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC2_Freq", "0").ToString();
                    coreStatus = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Freq", "0").ToString();
                    ocStatus = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Status", "0").ToString();
                    Core_Max = gpu.Get_Core_Max;
                    Core_Min = gpu.Get_Core_Min;
                    Memory_Max = gpu.Get_Memory_Max;
                    Memory_Min = gpu.Get_Memory_Min;
                    viewStr = viewStr + "^" + ocStatus + "^" + coreStatus + "^" + mStatus + "^" + Core_Max + "^" + Core_Min + "^" + Memory_Max + "^" + Memory_Min;
                }

                myServer.SendMessage(viewStr);
               
            }
            catch
            {
                // Any exception, such as a non-numeric registry value, sends this error string in
                // place of partial data.
                myServer.SendMessage("ERROR-GetOcSetting");
            }


        }
        //---------------------------------//
        private void SetOC(string msg)
        {
            int GPUcount = gpu.GetGPUCount;
            try
            {
                // Expected layout is S2^status^core^memory^fan, followed by status^core^memory for
                // GPU 1 when two GPUs exist. Missing or non-numeric fields throw and produce FAIL.
                string[] fields = msg.Split('^');
                //Save reg
                string ocstatus = fields[1];
                string core_freq = fields[2];
                string memory_freq = fields[3];
                string fan_value = fields[4];
                string core_freq2 = "0";
                string memory_freq2 = "0";

                // Halves the tablet fan value with banker's rounding: 6 gives 3, and 5 gives 2.5,
                // which rounds to 2 and is sent back later as 4.
                int fan_offset = (int)Math.Round((Convert.ToInt32(fan_value)) / 2.0, 0);
                int core_offset = Convert.ToInt32(core_freq);
                int memory_offset = Convert.ToInt32(memory_freq);
                // Only on AC power are offsets checked, stored and applied. On battery the block
                // is skipped and the reply is still PASS.
                if (System.Windows.SystemParameters.PowerLineStatus == System.Windows.PowerLineStatus.Online)
                {
                    gpu.SwitchGpu(0);
                    gpu.RunReadOCinfo();
                    // The range check comes before any registry write, so an out-of-range GPU 0
                    // offset changes nothing and yields FAIL.
                    CheckOcRange(core_offset, memory_offset);
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Freq", core_freq);
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC_Freq", memory_freq);
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUFanOffset", fan_offset.ToString());
                    if (ocstatus == "0") Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Status", "0");
                    else Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Status", ocstatus);

                    //Set Clock
                    SetWMI.FileExec("gpuoccontrol.exe", "0_c_" + core_offset);
                    // Arguments follow gpuIndex_c|m_offset, e.g. "0_c_100" sets a core offset of
                    // 100 on GPU 0.
                    SetWMI.FileExec("gpuoccontrol.exe", "0_m_" + memory_offset);
                    //--------VGA2-------------
                    if (GPUcount >= 2)
                    {
                        gpu.SwitchGpu(1);
                        gpu.RunReadOCinfo();
                        ocstatus = fields[5];
                        core_freq2 = fields[6];
                        memory_freq2 = fields[7];
                        int core_offset2 = Convert.ToInt32(core_freq2);
                        int memory_offset2 = Convert.ToInt32(memory_freq2);
                        // GPU 0 has already been stored and applied by this point, so a GPU 1
                        // range failure leaves GPU 0 changed and still replies FAIL.
                        CheckOcRange(core_offset2, memory_offset2);
                        //Set GPUOC_Freq / GPUMOC_Freq
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Freq", core_freq2);
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC2_Freq", memory_freq2);
                        if (ocstatus == "0") Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Status", "0");
                        else Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Status", ocstatus);

                        SetWMI.FileExec("gpuoccontrol.exe", "1_c_" + core_offset2);
                        SetWMI.FileExec("gpuoccontrol.exe", "1_m_" + memory_offset2);
                    }
                    // With one GPU, core_freq2 and memory_freq2 stay "0", so only GPU 0 offsets decide
                    // the icon. The fan offset plays no part.
                    if (core_freq == "0" && memory_freq == "0" && core_freq2 == "0" && memory_freq2 == "0")
                    {
                        SetWMI.SetCommand2Outlog("Arg001^304");
                        SetWMI.UpdateGPUOCIcon(0);
                    }
                    else
                    {
                        SetWMI.SetCommand2Outlog("Arg001^303");
                        SetWMI.UpdateGPUOCIcon(1);
                    }
                }
                // Sent only when every step above completed without throwing.
                myServer.SendMessage("PASS");
            }
            catch
            {
                myServer.SendMessage("FAIL");
            }
        }
        //---------------------------------//
        private void CheckOcRange(int core_offset, int memory_offset)
        {
            // Bounds are inclusive and come from the GPU most recently read. With limits -700 and
            // 700, a core offset of 700 passes and 750 throws.
            if (core_offset < Convert.ToInt32(gpu.Get_Core_Min) || core_offset > Convert.ToInt32(gpu.Get_Core_Max)
                || memory_offset < Convert.ToInt32(gpu.Get_Memory_Min) || memory_offset > Convert.ToInt32(gpu.Get_Memory_Max))
            {
                throw new ArgumentOutOfRangeException();
            }
        }
        #endregion
        /*開啟藍芽設定*/
        private async void OpenBtSetting()
        {
            // Opens the Windows Bluetooth settings page through the ms-settings URI scheme.
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:bluetooth"));
        }
        //*********************************//

        /*關閉程式 Arg300 and close from tablet*/
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Resets the running flag, logs the close and tells the tablet, while leaving the
            // process to end through normal window shutdown.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FlexiAccessStatus", "0");
            SetWMI.SetCommand2Outlog("Arg300^0");
            myServer.SendMessage("CLOSE");
        }
        //*********************************//
        
    }
}
