/*
 * Finds unpaired Bluetooth devices whose names start with "ASR-023B", opens an RFCOMM stream
 * socket to one of them, and then receives and sends raw bytes over it. Callers get the single
 * shared instance from SharedBluetoothSPPCode, assign the three callback fields, and call
 * StartSppDeviceWatcher to receive the filtered device list. They then pass a device Id to
 * ConnectDevice. ConnectDevice resolves the device, takes its first RFCOMM service, connects,
 * builds the reader and writer, and starts ReceiveDataLoop, which calls itself again after each
 * chunk. The socket, reader, writer and service fields are shared by connect, receive, send and
 * DisconnectDevice, which disposes them all and reports false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace ASR_023B_SDK
{
    public class BluetoothSPPCode
    {
        //回调：设备列表变化、设备连接状态改变、收到数据
        public WhenDeviceIsConnected whenDeviceIsConnected;
        /// <summary>
        /// Invoked with the shared Devices list itself, not a copy, after each add of a matching
        /// device, each update and each removal.
        /// </summary>
        public WhenDeviceWatched whenDeviceWatched;
        /// <summary>
        /// Receives each chunk of up to 1024 bytes read by ReceiveDataLoop, except chunks made only
        /// of zero bytes.
        /// </summary>
        public WhenReceiveData whenReceiveData;

        public delegate void WhenDeviceWatched(List<DeviceInformation> devices);
        public delegate void WhenReceiveData(byte[] data);
        /// <summary>
        /// Gets true only after the socket connects and reports a remote address. It gets false on
        /// every failed connect path and on every DisconnectDevice call.
        /// </summary>
        public delegate void WhenDeviceIsConnected(bool isConnected);

        //设备连接成功后，根据设备MAC创建对象并返回============
        private Windows.Devices.Bluetooth.BluetoothDevice CurrentDevice { get; set; }

        //当前连接的MAC地址
        private DeviceWatcher deviceWatcher = null;        
        /// <summary>
        /// Holds the device Id passed to ConnectDevice, not a parsed address. Empty means there is
        /// no target, and every failed connect path clears it back to empty.
        /// </summary>
        private string currentDeviceMac = "";
        private string CurrentDeviceName = "";

        //socket用到的一些变量 ===================
        private StreamSocket chatSocket = null;
        private DataWriter chatWriter = null;
        private DataReader chatReader = null;
        private RfcommDeviceService chatService = null;
        private string currentRemoteServiceName = "";

        /// <summary>
        /// True while a connect attempt is in flight, so a repeat ConnectDevice call for the same
        /// Id is ignored.
        /// </summary>
        private bool isConnecting = false;        
        /// <summary>
        /// Only devices whose names start with "ASR-023B" are kept, and each Id appears at most
        /// once.
        /// </summary>
        private List<DeviceInformation> Devices = new List<DeviceInformation>();

        private static readonly object locker = new object();

        private static BluetoothSPPCode uniqueInstance;
        #region ============ 单例模式 ================
        private BluetoothSPPCode()
        {
        }
        /// <summary>
        /// Double-checked locking: the outer null test avoids taking the lock once the instance
        /// exists, and the inner test stops two threads that both passed the outer test from
        /// creating two instances.
        /// </summary>
        public static BluetoothSPPCode SharedBluetoothSPPCode()
        {
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new BluetoothSPPCode();
                    }
                }
            }

            return uniqueInstance;
        }

        #endregion

        #region ============  搜索SPP蓝牙设备  ===============
        //扫描蓝牙端口设备----------------------------------------------
        public void StartSppDeviceWatcher()
        {
            // 定义搜索条件
            string[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" };
            // Selects unpaired Bluetooth devices as association endpoints and asks for their
            // address and connection-state properties.
            deviceWatcher = DeviceInformation.CreateWatcher(Windows.Devices.Bluetooth.BluetoothDevice.GetDeviceSelectorFromPairingState(false), requestedProperties, DeviceInformationKind.AssociationEndpoint);

            // Each start builds a new watcher and empties the list, so devices found by an earlier
            // watcher are reported again as they are re-added.
            Devices.Clear();
            // Register event handlers before starting the watcher.
            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated; ;
            deviceWatcher.Removed += DeviceWatcher_Removed;

            //Start the watcher.
            deviceWatcher.Start();
        }

        public void StopSppDeviceWatcher()
        {
            if (deviceWatcher != null)
            {
                // DeviceWatcher.Stop throws unless the watcher is Started or EnumerationCompleted,
                // so other states are only dropped.
                if (DeviceWatcherStatus.Started == deviceWatcher.Status || DeviceWatcherStatus.EnumerationCompleted == deviceWatcher.Status)
                {
                    deviceWatcher.Stop();
                }
                deviceWatcher = null;
            }
        }

        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            //筛选不是本机的设备
            if(args.Name.StartsWith("ASR-023B"))
            { 
                // A duplicate Id is not added again, but the callback below still fires with the
                // unchanged list.
                if (Devices.Exists(d => d.Id == args.Id) == false)
                {
                    Devices.Add(args);      //未添加才加入集合
                }
                whenDeviceWatched?.Invoke(Devices);

            }
        }

        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            // Updates for Ids not in the list, such as devices filtered out by name, are ignored.
            foreach (DeviceInformation dev in Devices)
            {
                if (args.Id == dev.Id)
                {
                    dev.Update(args);
                    whenDeviceWatched?.Invoke(Devices);
                    break;
                }
            }
        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            foreach (DeviceInformation dev in Devices)
            {
                if (args.Id == dev.Id)
                {
                    // The break right after Remove ends the foreach before the modified list's
                    // enumerator is advanced again, which would otherwise throw.
                    Devices.Remove(dev);
                    whenDeviceWatched?.Invoke(Devices);
                    break;
                }
            }
        }
        #endregion============================




        #region =============  BT蓝牙SPP连接设备  =====================

        //async的异步方法用于执行连接的相关代码
        public async void ConnectDevice(string deviceId)
        {
            // Ignores a second request for the device that is already being connected.
            if (isConnecting && currentDeviceMac == deviceId)
            {                
                return;
            }
            
            // Already connected to this device means nothing to do. A different device with a live
            // socket is disconnected first, which also raises a false callback.
            if (currentDeviceMac != "" && chatSocket != null && currentDeviceMac == deviceId)
            {
                return;
            }
            else if(currentDeviceMac != "" && chatSocket != null && currentDeviceMac != deviceId)
            {
                //如果连接过其他的设备，先断开原来的连接，再换连接
                DisconnectDevice();
            }

            // Recorded before the async work starts, so the guards above see this attempt while it
            // is pending.
            currentDeviceMac = deviceId;
            isConnecting = true;
                       
            // This try only catches errors raised while starting FromIdAsync or attaching the
            // handler. ConnectDevice returns before the handler runs, and the handler reports its
            // own failures.
            try
            {
                //https://docs.microsoft.com/en-us/windows/uwp/devices-sensors/connect-to-an-external-device
                //通过BT-SPP端口，获取BluetoothDevice对象实例                
                Windows.Devices.Bluetooth.BluetoothDevice.FromIdAsync(deviceId).Completed = async (asyncInfo, asyncStatus) =>
                {
                    // A failed lookup or a null device reports false without touching the socket.
                    if (asyncStatus == AsyncStatus.Completed && asyncInfo.GetResults() != null)
                    {
                        //获取当前的设备实例对象，并赋值给CurrentDevice
                        CurrentDevice = asyncInfo.GetResults();
                        CurrentDeviceName = CurrentDevice.Name;

                        RfcommDeviceServicesResult rfcommServices;
                        try
                        {
                            // Uncached makes the service query go to the device instead of the
                            // system's cached result.
                            rfcommServices = await CurrentDevice.GetRfcommServicesAsync(BluetoothCacheMode.Uncached);
                        }
                        catch (Exception e)
                        {
                            isConnecting = false;
                            currentDeviceMac = "";
                            Log.Error($"SPP: GetRfcommServicesAsync error: {e.Message}({CurrentDeviceName})");
                            whenDeviceIsConnected?.Invoke(false);
                            return;
                        }

                        //连接已知的蓝牙SPP端口UUID，SPP使用的端口
                        if (rfcommServices.Services.Count > 0)
                        {
                            // The first RFCOMM service is used, with no check of its service UUID.
                            chatService = rfcommServices.Services[0];

                            if (chatSocket == null)
                            {
                                chatSocket = new StreamSocket();
                            }
                            try
                            {
                                //StreamSocket的关键方法：ConnectAsync，参数HostName和serviceId
                                await chatSocket.ConnectAsync(chatService.ConnectionHostName, chatService.ConnectionServiceName);
                            }                            
                            catch(InvalidOperationException iopEx)
                            {
                                Log.Error($"SPP: Connect invalid operation exception: {iopEx.Message}({CurrentDeviceName})");
                                DisconnectDevice();
                                isConnecting = false;
                                currentDeviceMac = "";
                                whenDeviceIsConnected?.Invoke(false);
                                return;
                            }
                            catch (Exception ex)
                            {
                                // Only this one HResult gets an extra log line. Every failure here
                                // disposes the socket, clears the target and reports false.
                                if (ex.HResult == -2147014788)
                                {
                                    Log.Error($"SPP: No such service is known. The service cannot be found in the specified name space({CurrentDeviceName})");
                                }
                                DisconnectDevice();
                                isConnecting = false;
                                currentDeviceMac = "";
                                whenDeviceIsConnected?.Invoke(false);
                                return;
                            }

                            isConnecting = false;
                            currentRemoteServiceName = chatSocket.Information.RemoteServiceName;

                            //创建流Writer
                            chatWriter = new DataWriter(chatSocket.OutputStream);
                            //创建流Reader
                            chatReader = new DataReader(chatSocket.InputStream);

                            // Partial lets LoadAsync finish as soon as any bytes arrive, up to the
                            // requested count, instead of waiting for all 1024.
                            chatReader.InputStreamOptions = InputStreamOptions.Partial;
                            //连接成功之后，调用ReceiveDataLoop，监听数据变化
                            ReceiveDataLoop(chatReader);

                            // The loop is not awaited, so it is already running when true is
                            // reported, and data callbacks can arrive around the same time.
                            if (chatSocket.Information.RemoteAddress != null)
                            {
                                whenDeviceIsConnected?.Invoke(true);
                            }                            
                            
                        }
                        else
                        {
                            isConnecting = false;
                            currentDeviceMac = "";
                            Log.Info($"SPP: GetRfcommServicesAsync count = 0({CurrentDeviceName})");
                            whenDeviceIsConnected?.Invoke(false);
                        }
                    }
                    else
                    {
                        isConnecting = false;
                        currentDeviceMac = "";
                        whenDeviceIsConnected?.Invoke(false);
                    }
                };

            }
            catch(Exception e)
            {
                isConnecting = false;
                currentDeviceMac = "";
                Log.Error("SPP: No device found" + e.ToString());
                whenDeviceIsConnected?.Invoke(false);
            }
        }

        /// <summary>
        /// 持续的数据接收循环
        /// </summary>
        /// <param name="chatReader"></param>
        private async void ReceiveDataLoop(DataReader chatReader)
        {
            // A missing reader ends the link instead of starting a read.
            if(chatReader == null)
            {
                DisconnectDevice();
                return;
            }

            try
            {
                // Returns how many bytes arrived, at most 1024. For example, a 5-byte reply gives
                // len 5.
                uint len = await chatReader.LoadAsync(1024);

                //Connection has been lost
                if (len == 0)
                {
                    // Zero bytes loaded means the input stream has ended, so the connection is
                    // torn down.
                    DisconnectDevice();
                    return;
                }

                byte[] data = new byte[len];
                chatReader.ReadBytes(data);
                
                //Count the zero bytes in the received chunk
                int zeroCount = 0;
                foreach (byte one in data)
                {
                    if(one == 0x00)
                    {
                        zeroCount++;
                    }
                }
                
                // Because zero-length reads returned earlier, data is never empty here. For
                // example, 00 00 00 is dropped, while 00 41 00 is delivered whole, zeros included.
                if (zeroCount == data.Length)
                {
                    //All data is zero, Continue to keep receiving
                    ReceiveDataLoop(chatReader);
                }
                else
                {
                    // Each call gets a newly allocated array, so a handler may keep it.
                    whenReceiveData?.Invoke(data);

                    //Get Next Data Tag
                    ReceiveDataLoop(chatReader);
                }
            }
            catch(Exception ex)
            {
                // This HResult only gets its own log message. Every exception falls through to
                // DisconnectDevice below.
                if(ex.HResult == -2147014843) //远程主机强制关闭的情况，使SDK内部崩溃，做catch处理
                {
                    Log.Error($"SPP: Disconnect triggered by remote device({CurrentDeviceName})");
                }
                else if(ex.HResult == -2147023901)
                {
                    Log.Error($"SPP: The I/O operation has been aborted because of either a thread exit or an application request({CurrentDeviceName})");
                    ReceiveDataLoop(chatReader);
                }
                Log.Error($"SPP: ReceiveDataLoop error & Disconnect Device({CurrentDeviceName})");
                DisconnectDevice();
            }
        }

        public void DisconnectDevice()
        {            
            // Each field is nulled after disposal, so a repeat call only repeats the sleep and the
            // false callback.
            if (chatSocket != null) { chatSocket.Dispose(); chatSocket = null; }
            if (chatWriter != null) { chatWriter.Dispose(); chatWriter = null; }
            if (chatReader != null) { chatReader.Dispose(); chatReader = null; }
            if (chatService != null) { chatService.Dispose(); chatService = null; }
            // Blocks the calling thread for 200 ms before the false callback is raised.
            Thread.Sleep(200);
            whenDeviceIsConnected?.Invoke(false);
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data"></param>
        public async void SendData(byte[] data)
        {
            try
            {
                // An empty array, or a call before a connection exists, sends nothing and reports
                // nothing.
                if (data.Length > 0 && chatWriter != null)
                {
                    chatWriter.WriteBytes(data);
                    // StoreAsync pushes the bytes buffered by WriteBytes into the socket's output
                    // stream.
                    await chatWriter.StoreAsync();
                }
            }
            catch(Exception e)
            {
                // The payload is logged as ASCII text.
                Log.Error($"SPP: Send data error({Encoding.ASCII.GetString(data)}): {e.Message}({CurrentDeviceName})");
                DisconnectDevice();
            }
        }

        #endregion
    }
}
