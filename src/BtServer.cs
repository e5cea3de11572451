using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Networking.Sockets;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking;
using Windows.Storage.Streams;
using Windows.Networking.Connectivity;
using Microsoft.Win32;
using System.Management;
using System.Runtime.InteropServices;
using Windows.Devices.Enumeration;

namespace Bt_Wpf
{
    /// <summary>
    /// Serves one Bluetooth RFCOMM client at a time, raises events for received text and connection
    /// status, and reports whether the USB Bluetooth adapter and the support service are on.
    /// ReceiveEvent and ConnectStatusEvent handlers run on worker threads, so WPF handlers must
    /// marshal to the dispatcher.
    /// </summary>
    class BtServer
    {
        private Guid BtGuid = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");

        private ManagementEventWatcher watcher = new ManagementEventWatcher();
        /// <summary>
        /// Root for keyPath. GetBtServiceState opens keyPath relative to HKLM, which matches the
        /// hive named in the WMI query.
        /// </summary>
        private RegistryKey rootKey = Registry.LocalMachine;

        /// <summary>
        /// SDP attribute 0x0100 is the service name at the primary language base.
        /// </summary>
        private const ushort SdpServiceNameAttributeId = 0x100;
        /// <summary>
        /// SDP data element header: type 4 (text string) in the upper five bits, size index 5 (one
        /// length byte follows). 4 &lt;&lt; 3 = 32, and 32 | 5 = 37 (0x25).
        /// </summary>
        private const byte SdpServiceNameAttributeType = (4 << 3) | 5;
        private const string SdpServiceName = "Bluetooth Rfcomm Chat Service";
        /// <summary>
        /// The Bluetooth Serial Port Profile UUID, so standard SPP clients can find and connect to
        /// this service.
        /// </summary>
        private static readonly Guid RfcommChatServiceUuid = Guid.Parse("00001101-0000-1000-8000-00805F9B34FB");
        private StreamSocket socket;
        private DataWriter writer;
        private RfcommServiceProvider rfcommProvider;
        private StreamSocketListener socketListener;

        /// <summary>
        /// ListenButton and DisconnectButton are enable flags for the host's buttons. One is always
        /// the inverse of the other.
        /// </summary>
        bool ListenButton;
        bool DisconnectButton;

        public event ReceiveHandler ReceiveEvent;

        public event ConnectStatusHandler ConnectStatusEvent;

        public event BtSrvHandler BtSrvEvent;

        public BtServer()
        {
        }
        /// <summary>
        /// The listen button is enabled only after Disconnect or a failed listen setup has run.
        /// </summary>
        public bool GetListenStatus
        {
            get { return this.ListenButton; }
        }
        public bool GetDisconnectStatus
        {
            get { return this.DisconnectButton; }

        }
        public void SendLog(string strMsg)
        {
            Console.WriteLine(strMsg);
        }

        /// <summary>
        /// Requires a connected client. socket is null before the first connection and after
        /// Disconnect.
        /// </summary>
        public Windows.Networking.Sockets.StreamSocketInformation GetSocketInformation()
        {
            return this.socket.Information;
        }
        private async void InitializeRfcommServer()
        {
            try
            {
                // The flags flip before any await. The catch below logs a failed setup and flips
                // them back, so listening can be started again.
                this.ListenButton = false;
                this.DisconnectButton = true;
                // The provider is reused across calls. Disconnect nulls it, so the next listen
                // creates a fresh one.
                if (this.rfcommProvider == null)
                {
                    this.rfcommProvider = await RfcommServiceProvider.CreateAsync(RfcommServiceId.FromUuid(RfcommChatServiceUuid));
                }
                // Create a listener for this service and start listening
                this.socketListener = new StreamSocketListener();
                // The handler is attached before binding so that a connection arriving right after
                // the bind is not lost.
                this.socketListener.ConnectionReceived += this.OnConnectionReceived;
                await this.socketListener.BindServiceNameAsync(this.rfcommProvider.ServiceId.AsString(),
                    SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);

                // Set the SDP attributes and start advertising
                this.InitializeServiceSdpAttributes(this.rfcommProvider);
                // Advertising starts after the SDP name is added, so the published record includes
                // it.
                this.rfcommProvider.StartAdvertising(this.socketListener);
                this.SendLog("Listening for incoming connections");
                if (ConnectStatusEvent != null)
                {
                    ConnectStatusEvent("Listening for incoming connections");
                }
            }
            catch (Exception ex)
            {
                this.SendLog(ex.Message);
                this.ListenButton = true;
                this.DisconnectButton = false;
            }
            finally { };

        }
        private void InitializeServiceSdpAttributes(RfcommServiceProvider rfcommProvider)
        {
            // Attribute bytes: header 0x25, then a one-byte length, then the UTF-8 text.
            var writer = new DataWriter();

            // First write the attribute type
            writer.WriteByte(SdpServiceNameAttributeType);

            // Then write the data
            writer.WriteByte((byte)SdpServiceName.Length);

            // The length byte above counts chars. It equals the UTF-8 byte count here only because
            // the name is ASCII (29 bytes), and it must stay at or below 255.
            writer.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
            writer.WriteString(SdpServiceName);

            // The service name and service provider can be set using rfcommProvider.SdpRawAttributes, but we have to provide valid values for all the required
            // attributes.In the code above, we've only provided the required attributes, which the consumer looks for.To add in other values, you can do the following:
            rfcommProvider.SdpRawAttributes.Add(SdpServiceNameAttributeId, writer.DetachBuffer());
        }

        private async void OnConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            try
            {
                // Only one client is served. The listener is disposed on the first connection, so
                // a later client needs Disconnect followed by SetListenStart.
                SendLog("Client Connected");
                // Don't need the listener anymore
                this.socketListener.Dispose();
                this.socketListener = null;

                this.socket = args.Socket;
                Console.WriteLine(socket.Information.RemoteHostName.CanonicalName);
                Console.WriteLine(socket.Information.RemoteHostName.DisplayName);
                Console.WriteLine(socket.Information.RemoteHostName.RawName);

                var devices = await DeviceInformation.FindAllAsync(RfcommDeviceService.GetDeviceSelector(RfcommServiceId.FromUuid(RfcommChatServiceUuid)));
                foreach (Windows.Devices.Enumeration.DeviceInformation device in devices)
                {
                    Console.WriteLine(device.Name);
                }



                // Initialize the readers and writers

                writer = new DataWriter(this.socket.OutputStream);
                var reader = new DataReader(this.socket.InputStream);
                // With Partial, LoadAsync completes as soon as any bytes arrive, up to 512. It
                // does not wait for the full count.
                reader.InputStreamOptions = InputStreamOptions.Partial;



                // The event is raised on a thread-pool thread and awaited before reading starts.
                await Task.Run(() =>
                {
                    if (ConnectStatusEvent != null)
                    {
                        ConnectStatusEvent("Client Connected");
                    }
                });




                bool remoteDisconnection = false;
                while (true)
                {
                    // Reads are not split at message boundaries. A single ReceiveEvent may carry
                    // part of a sent message or several messages.
                    var bytesRead = await reader.LoadAsync(512);

                    // Read the message and process it
                    if (bytesRead == 0)
                    {
                        remoteDisconnection = true;
                        break;
                    }
                    else
                    {
                        var message = reader.ReadString(bytesRead);
                        // Awaiting each raise keeps ReceiveEvent calls in the order the data
                        // arrived.
                        await Task.Run(() =>
                        {
                            if (ReceiveEvent != null)
                            {
                                ReceiveEvent(message);
                            }
                        });
                    }
                }
                // Detaching leaves the input stream to the socket, which Disconnect disposes.
                reader.DetachStream();
                // Only a remote close leads to Disconnect here. A read exception is only logged,
                // and the socket and flags stay as they were.
                if (remoteDisconnection)
                {
                    this.Disconnect();
                }
            }
            catch (Exception ex)
            {
                this.SendLog(ex.Message);
            }
            finally
            {

            }

        }

        /// <summary>
        /// Fire-and-forget. Failures reach the caller only as console log lines, and the text is
        /// sent as UTF-8 by the writer's default encoding.
        /// </summary>
        public async void SendMessage(string msg)
        {   
            try
            {
                if(socket != null)
                {
                  
                    this.writer.WriteString(msg);
                    await this.writer.StoreAsync();
                }
                else
                {
                    SendLog("No clients connected, please wait for a client to connect before attempting to send a message");
                }
            }
            catch (Exception ex)
            {
                SendLog(ex.Message);//예외처리구문
            }
            finally { };
        }
        public void SetListenStart()
        {
            this.InitializeRfcommServer();
        }
        public void SetDisconnect()
        {
            this.Disconnect();
            SendLog("Disconnected.");
        }
        /// <summary>
        /// Order matters here. The writer is detached before the socket is disposed, so the stream
        /// is closed only once, by the socket. Every step is null-guarded, so calling this twice is
        /// harmless.
        /// </summary>
        private void Disconnect()
        {
            if (this.rfcommProvider != null)
            {
                this.rfcommProvider.StopAdvertising();
                this.rfcommProvider = null;
            }

            // Cleanup the socket listener if it is still alive.
            if (this.socketListener != null)
            {
                this.socketListener.Dispose();
                this.socketListener = null;
            }

            if (this.writer != null)
            {
                this.writer.DetachStream();
                this.writer = null;
            }

            // Cleanup the client if it is still alive.
            if (this.socket != null)
            {
                this.socket.Dispose();
                this.socket = null;
            }
            this.ListenButton = true;
            this.DisconnectButton = false;
            if(this.ConnectStatusEvent != null)
            {
                this.ConnectStatusEvent("Disconnected.");
            }
        }
        /// <summary>
        /// Usable only when the adapter reports started (1) and the service value reads "1". Any 0
        /// or 2 gives false.
        /// </summary>
        public bool GetBtStatus()
        {
            //결국 두 값이 모두 enable/run 이어야지만 연결 사용이 가능하다 가정함.
            int DeviceStatus = this.GetBtDevice();
            int ServiceStatus = this.GetBtServiceState();
            if(DeviceStatus == 1 && ServiceStatus == 1)
            {
                return true;
            }
            return false;
        }
        public void StartNotify()
        {
            // WQL string literals need backslashes doubled, which is why keyPath is a verbatim
            // string containing "\\".
            string args = string.Format(" Hive = '{0}' AND KeyPath = '{1}' AND ValueName = '{2}'", hive, keyPath, valueName);
            RegisterBtNotify(args);
        }

        private void RegisterBtNotify(string args)
        {
            WqlEventQuery query =
                new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE" + args);

            // Replaces the field's watcher. The earlier instance is stopped and disposed first.
            watcher.Stop();
            watcher.Dispose();
            watcher = new ManagementEventWatcher(query);
            watcher.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);

            //watching start
            watcher.Start();
        }
        /// <summary>
        /// Runs on a WMI thread. It re-reads the registry value rather than using the event
        /// payload, and sends 0, 1 or 2.
        /// </summary>
        void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if(this.BtSrvEvent != null)
            {
                this.BtSrvEvent(this.GetBtServiceState());//값을 보내줌.
            }
        }

        private int GetBtServiceState()//블루투스를 1,  아니면 0을 보내고, 그 이전에 읽는데 실패하면 2를 보내준다.
        {
            int ret;
            var key = rootKey.OpenSubKey(keyPath);
            object value = key != null ? key.GetValue(valueName) : null;
            // The value is compared as text, so a DWORD 1 and a string "1" both give 1. A missing
            // key or value, or any other content, gives 2.
            string sret = value != null ? value.ToString() : null;
            switch (sret)
            {
                case "0":
                    ret = 0;
                    break;
                case "1":
                    ret = 1;
                    break;
                default:
                    ret = 2;
                    break;
            }
            return ret;
        }
        #region //////////////////////////////////GetDevice

        /// <summary>
        /// The layout must match the native struct. cbSize must be set before use: 32 bytes on x64
        /// (4+16+4+8) and 28 on x86.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid classGuid;
            public uint devInst;
            public IntPtr reserved;
        }

        const int CR_SUCCESS = 0;

        const int DeviceFailed = 0;         //비활성화 상태
        const int DeviceDisabled = 1;       //장비 사용 중지 상태
        const int DeviceStopping = 2,       //더이상 모름        
        DeviceRunning = 3,                  //실행 중인 상태
        DeviceProblem = 4;                  //장치 관리자에 경고가 뜬 상태

        const int DN_HAS_PROBLEM = 0x00000400;

        const int CM_PROB_DISABLED = 0x00000016;
        const int DN_PRIVATE_PROBLEM = 0x00008000;

        const int DN_STARTED = 0x00000008;                 // is currently configured 


        const uint DIGCF_DEFAULT = 0x00000001; // only valid with DIGCF_DEVICEINTERFACE 
        const uint DIGCF_PRESENT = 0x00000002;
        const uint DIGCF_ALLCLASSES = 0x00000004;
        const uint DIGCF_PROFILE = 0x00000008;
        const uint DIGCF_DEVICEINTERFACE = 0x00000010;  // Copied from SetupApi.h 


        const uint ERROR_INVALID_DATA = 0x0d;
        const uint ERROR_NO_MORE_ITEMS = 259;
        const uint ERROR_ELEMENT_NOT_FOUND = 1168;
        const uint DIF_PROPERTYCHANGE = 0x00000012;

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(
                    IntPtr deviceInfoSet,
                    uint memberIndex,
                    out SP_DEVINFO_DATA deviceInfoData);
        // Device information set containing the device of  interest. To retrieve this handle,  call the SetupDiGetClassDevs function.

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        // [in] Address of an SP_DEVINFO_DATA structure. 


        // index of the device information set member to be retrieved //
        // The return value is TRUE if the function completes successfully and the device information set  member at the specified index has been retrieved.    
        //Otherwise, the function returns FALSE and    the logged error can be retrieved with a call to GetLastError	GetLastError returns ERROR_NO_MORE_ITEMS when no more data is  available.

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevsW(
                [In] ref Guid ClassGuid,
                [MarshalAs(UnmanagedType.LPWStr)] string Enumerator,
                  IntPtr parent,
                   uint flags
        );
        //ClassGuid	GUID of a device setup class. To retrieve the GUID of a device setup class, call the SetupDiClassGuidsFromName function.
        //Enumerator	A NULL-terminated string that supplies the name of a PnP enumerator or a PnP device instance identifier. This must be either a BUSENUMINFORMATION value or the device instance identifier of a locally installed PnP device. For more information, see Remarks.
        //Windows Server 2003, Windows XP/2000:  The Enumerator string is case-sensitive.
        //hwndParent	Optional handle of the top-level window to use for any user interface that is related to non-device-specific actions (such as a select-device dialog box that uses the global class driver list). This handle is optional and can be NULL. If this parameter is NULL, any user interface that is related to non-device-specific actions uses no owner window. If you are providing a class driver list and setting the DIGCF_DEVICEINTERFACE flag (see the Flags parameter), this parameter is ignored.
        //GetLastError returns ERROR_INVALID_DATA if the Flags parameter specifies DIGCF_DEVICEINTERFACE and the ClassGuid parameter is NULL. Note that Windows Server 2003 and Windows XP/2000:  No error is returned.
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiChangeState(
   IntPtr deviceInfoSet, // Information set returned by SetupDiGetClassDevs.
    [In] ref SP_DEVINFO_DATA deviceInfoData);  // Information set for a specific device of interest for which the function takes the action specified in the StateChange member of the SP_PROPCHANGE_PARAMS structure _pending execution.


        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiGetDeviceRegistryPropertyW(
                IntPtr DeviceInfoSet,
                [In] ref SP_DEVINFO_DATA DeviceInfoData,
                uint Property,
                out uint PropertyRegDataType,
                IntPtr PropertyBuffer,
                uint PropertyBufferSize,
                [Out] [In] ref uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern Int32 CM_Get_DevNode_Status(
                ref Int32 pulStatus,
                ref Int32 pulProblemNumber,
                uint dnDevInst,
                Int32 ulFlags);
        // Device information set containing the device of interest. To retrieve this handle, call the SetupDiGetClassDevs function.
        // [in] Information set for a specific device
        //members of the SP_DEVINFO_DATA structure.
        //dwPropertyRegDataType
        //pointer to a variable that the function sets to the registry data type of the retrieved property. This parameter is optional and can be NULL.
        //requiredSize
        //Optional pointer to a variable that receives the number of bytes that the function requires to store the requested property in the buffer. This value may differ, depending upon whether SetupDiGetDeviceRegistryProperty is called from ANSI or UNICODE code. If this parameter is NULL, the function does not return this information.

        private int GetBtDevice()
        {
            Guid gui = System.Guid.Empty;
            IntPtr info = System.IntPtr.Zero;

            bool bRetEnumDev = false;
            int nRet = 0;
            try
            {
                // With DIGCF_ALLCLASSES the GUID is ignored and every device class is listed.
                // DIGCF_PRESENT is not set, so devices that are not attached are included too.
                info = SetupDiGetClassDevsW(ref gui, null, System.IntPtr.Zero, DIGCF_ALLCLASSES);
                // Any nonzero last error throws. The empty catch then turns it into a return
                // value.
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata;
                devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                // The loop ends only by break or by exception. Running past the last device makes
                // CheckError throw with a nonzero code.
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        CheckError("No device found matching filter.", 851967);
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    
                    // Property 1 is the hardware ID list. Only devices in the BtGuid class whose
                    // IDs contain "USB" are checked.
                    if (devdata.classGuid == BtGuid && (GetStringPropertyForDevice(info, devdata, 1) ?? "").Contains("USB"))
                    {
                        int status = 0, problemcode = 0;
                        bRetEnumDev = true;
                        // The checks run in order: problem flags first, then started.
                        if (CM_Get_DevNode_Status(ref status, ref problemcode, devdata.devInst, 0) == CR_SUCCESS)
                        {
                            if ((status & DN_HAS_PROBLEM) != 0)
                            {
                                if (problemcode == CM_PROB_DISABLED)
                                {
                                    nRet = 0;//Disabled
                                    break;
                                }
                                else
                                {
                                    nRet = 2;//Problem
                                    break;
                                }
                            }
                            else if ((status & DN_PRIVATE_PROBLEM) != 0)
                            {
                                nRet = 2;
                                break;
                            }
                            else if ((status & DN_STARTED) != 0)
                            {
                                nRet = 1;
                                break;
                            }
                            else//determine the current device status failed
                            {
                                nRet = 2;
                                break;
                            }
                        }
                        else
                        {
                            // No break here, so enumeration goes on. If nothing later matches, the
                            // loop ends by exception and 2 is returned.
                            nRet = 2;
                        }
                    }



                    i++;
                }
            }
            catch
            {
            }
            // Runs on every path, because the catch swallows all exceptions.
            if (info != IntPtr.Zero) SetupDiDestroyDeviceInfoList(info);
            // No matching device, or a failure before one was seen, reports 2 (unknown).
            if (bRetEnumDev)
            {
                return nRet;
            }
            return 2;            
        }
        private static void CheckError(string message, int lasterror = -1)
        {
            // -1 means read the thread's last Win32 error; any other value is used as given.
            var code = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror;
            if (code != 0)
                throw new ApplicationException(string.Format("Error disabling hardware device (Code {0}): {1}", code, message));
        }
        private static string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, UInt32 propId)
        {
            UInt32 proptype, reqsize;
            IntPtr buf = IntPtr.Zero;
            try
            {
                uint bufsize = 512;    // arbitrary, but is the max required length for all current possible return properties                
                buf = Marshal.AllocHGlobal((int)bufsize);
                reqsize = 0;                // just in case

                SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out proptype, buf, bufsize, ref reqsize);
                // Only reqsize bytes are copied, so the string length follows what the API
                // reported.
                byte[] data = new byte[reqsize];
                Marshal.Copy(buf, data, 0, (int)reqsize);
                var err = Marshal.GetLastWin32Error();
                // This error returns null rather than throwing.
                if (err == ERROR_INVALID_DATA)
                    return null;
                CheckError("SetupDiGetDeviceProperty", err);
                // Multi-string properties keep their embedded nulls. Contains still matches text
                // inside any entry.
                return System.Text.Encoding.Unicode.GetString(data);
            }
            finally
            {
                if (buf != IntPtr.Zero)
                    Marshal.FreeHGlobal(buf);
            }
        }
        internal enum Scopes
        {
            Global = 1,
            ConfigSpecific = 2,
            ConfigGeneral = 4
        }
        internal enum StateChangeAction
        {
            Enable = 1,
            Disable = 2,
            PropChange = 3,
            Start = 4,
            Stop = 5
        }

        const string hive = "HKEY_LOCAL_MACHINE";
        const string keyPath = @"SYSTEM\\CurrentControlSet\\Services\\bthserv\\Parameters\\BluetoothControlPanelTasks";
        const string valueName = "State";
        #endregion
        public delegate void ReceiveHandler(string msg);

        public delegate void ConnectStatusHandler(string status);

        public delegate void BtSrvHandler(int status);
    }
}
