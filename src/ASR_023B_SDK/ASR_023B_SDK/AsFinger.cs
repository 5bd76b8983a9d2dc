/*
 * Wraps two Bluetooth transports, one for BLE and one for SPP, behind a single shared object that
 * sends fixed ASCII commands to a scanner and turns its replies into typed callbacks.
 * SharedAsFinger creates the instance on first use. The constructor attaches DeviceIsConnected and
 * ReceivedData to both transports, and Connect later detaches the transport not in use. Connect
 * should run before the send methods, because StartScan, StopScan, GetBattery, GetFirmwareVersion,
 * SendData and Disconnect all pick the transport from BluetoothTypeProp, which Connect sets. Every
 * incoming byte array goes through ReceivedData, which sorts it by its text content and then also
 * forwards it raw.
 */
using System;
using System.Text;

namespace ASR_023B_SDK
{
    public class AsFinger
    {
        /// <summary>
        /// Lock object used by every caller of SharedAsFinger; it guards only the creation of
        /// uniqueInstance.
        /// </summary>
        private static readonly object locker = new object();
        private static AsFinger uniqueInstance;
        
        //連接裝置後回傳的事件
        public delegate void WhenAsFingerIsConnected(bool isConnected);
        /// <summary>
        /// Public field, so callers attach with += but any code may also overwrite or clear it;
        /// DeviceIsConnected forwards the connection results of both transports here.
        /// </summary>
        public WhenAsFingerIsConnected whenAsFingerIsConnected;

        //收到字串後回傳的事件
        public delegate void WhenReceivedData(byte[] data);
        public WhenReceivedData whenReceivedData;

        //收到條碼字串後回傳的事件
        public delegate void WhenReceivedBarcodeData(byte[] data);
        public WhenReceivedBarcodeData whenReceivedBarcodeData;

        //收到電池指數後回傳的事件
        public delegate void WhenReceivedBattery(int battery);
        public WhenReceivedBattery whenReceivedBattery;

        //收到韌體版本後回傳的事件
        public delegate void WhenReceivedFirmwareVersion(string ver);
        public WhenReceivedFirmwareVersion whenReceivedFirmwareVersion;

        //連接方式
        public Types.BluetoothType BluetoothTypeProp { get; set; }

        //連接裝置
        private BluetoothDevice BluetoothDeviceProp { get; set; }

        //要掃條碼時傳送的指令
        private readonly String START_SCAN = "%%TRIG-ON";

        //要停止掃條碼時傳送的指令
        private readonly String STOP_SCAN = "%%TRIG-OFF";

        //要求裝置回傳韌體版本時傳送的指令
        private readonly String FIRM_VER = "%%FIRM-VER";

        //要求裝置回傳電池指數時傳送的指令
        private readonly String ELECT_QUANT = "%%ELECT-QUANT";

        //APP SDK 版本
        private readonly String SDKVERSION = "SDK Version: 1.1.0";



        /// <summary>
        /// Both transport references are filled once in the constructor and never replaced, so
        /// their event subscriptions last as long as the shared instance.
        /// </summary>
        private BluetoothLECode bluetoothLECode = null;
        private BluetoothSPPCode bluetoothSPPCode = null;

        /// <summary>
        /// Private so that SharedAsFinger is the only way to get an instance; right after
        /// construction both transports deliver events here until Connect detaches one.
        /// </summary>
        private AsFinger()
        {
            bluetoothLECode = BluetoothLECode.SharedBluetoothLECode();
            bluetoothLECode.whenDeviceIsConnected += new BluetoothLECode.WhenDeviceIsConnected(DeviceIsConnected);
            bluetoothLECode.whenReceiveData += new BluetoothLECode.WhenReceiveData(ReceivedData);

            bluetoothSPPCode = BluetoothSPPCode.SharedBluetoothSPPCode();
            bluetoothSPPCode.whenDeviceIsConnected += new BluetoothSPPCode.WhenDeviceIsConnected(DeviceIsConnected);
            bluetoothSPPCode.whenReceiveData += new BluetoothSPPCode.WhenReceiveData(ReceivedData);
        }

        public static AsFinger SharedAsFinger()
        {
            // Thread safe singleton
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new AsFinger();
                    }
                }
            }

            return uniqueInstance;
        }


        /// <summary>
        /// 處理裝置連線事件
        /// </summary>
        /// <param name="isConnected">是否連線</param>
        private void DeviceIsConnected(Boolean isConnected)
        {
            if (whenAsFingerIsConnected != null)
            {
                whenAsFingerIsConnected(isConnected);
            }
        }


        /// <summary>
        /// 處理收到字串事件，這方法會判斷收到的字串，如果是iFinger送來的字串時，會執行相對應的行為事件。如果是一般傳過來的字串時，會直接回傳
        /// </summary>
        /// <param name="data">byte陣列</param>
        private void ReceivedData(byte[] data)
        {
            // The bytes are decoded as ASCII, so any byte above 127 becomes '?' in the text used
            // for matching, while the raw array is still what gets forwarded.
            String receivedDataString = System.Text.Encoding.ASCII.GetString(data);

            // The checks run in order: a message containing "battery" is treated as a battery
            // reading even if it also holds the firmware marker, and anything matching neither is
            // treated as barcode data.
            int pos = receivedDataString.IndexOf("battery");
            if (pos >= 0) //電池指數
            {
                // Removes every non-digit character and joins the digits that remain, e.g.
                // "battery 85%" becomes "85" and is reported as 85.
                String num = System.Text.RegularExpressions.Regex.Replace(receivedDataString, @"[^\d]*", "");
                if (whenReceivedBattery != null)
                {
                    whenReceivedBattery(Convert.ToInt32(num));
                }
            }
            else
            {
                pos = receivedDataString.IndexOf("AsReader Finger-Type");
                if (pos >= 0) //收到韌體版本
                {
                    if (whenReceivedFirmwareVersion != null)
                    {
                        whenReceivedFirmwareVersion(receivedDataString);
                    }
                }
                else //掃到條碼
                {
                    if (whenReceivedBarcodeData != null)
                    {
                        whenReceivedBarcodeData(data);
                    }
                }
            }

            // Runs after whichever specific callback fired, so subscribers of whenReceivedData see
            // every message, including battery and firmware replies.
            if (whenReceivedData != null) whenReceivedData(data);
        }


        #region Connect & Disconnect

        /// <summary>
        /// 連接裝置
        /// </summary>
        /// <param name="device">要連接的裝置</param>
        public void Connect(BluetoothDevice device)
        {
            // Stores the device for GetBluetoothDevice before connecting, so it is returned even
            // if the connection later fails.
            BluetoothDeviceProp = device;

            BluetoothTypeProp = device.DeviceBluetoothType;

            // Only one transport stays attached after this. The other transport's handlers are
            // removed so its events no longer reach this class, and the chosen transport's
            // handlers are attached again if an earlier Connect had removed them.
            if (device.DeviceBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                if (bluetoothSPPCode.whenDeviceIsConnected != null)
                {
                    // Removing with a new delegate instance works because delegate removal matches
                    // on target object and method, not on the delegate instance.
                    bluetoothSPPCode.whenDeviceIsConnected -= new BluetoothSPPCode.WhenDeviceIsConnected(DeviceIsConnected);
                    bluetoothSPPCode.whenReceiveData -= new BluetoothSPPCode.WhenReceiveData(ReceivedData);
                }

                // Handlers are added only when the delegate is empty, so a repeated Connect does
                // not attach DeviceIsConnected and ReceivedData a second time after the
                // constructor has already attached them.
                if (bluetoothLECode.whenDeviceIsConnected == null)
                {
                    bluetoothLECode.whenDeviceIsConnected += new BluetoothLECode.WhenDeviceIsConnected(DeviceIsConnected);
                    bluetoothLECode.whenReceiveData += new BluetoothLECode.WhenReceiveData(ReceivedData);
                }

                bluetoothLECode.ConnectDevice(device.DeviceID);
            }
            else
            {
                if (bluetoothLECode.whenDeviceIsConnected != null)
                {
                    bluetoothLECode.whenDeviceIsConnected -= new BluetoothLECode.WhenDeviceIsConnected(DeviceIsConnected);
                    bluetoothLECode.whenReceiveData -= new BluetoothLECode.WhenReceiveData(ReceivedData);
                }

                if (bluetoothSPPCode.whenDeviceIsConnected == null)
                {
                    bluetoothSPPCode.whenDeviceIsConnected += new BluetoothSPPCode.WhenDeviceIsConnected(DeviceIsConnected);
                    bluetoothSPPCode.whenReceiveData += new BluetoothSPPCode.WhenReceiveData(ReceivedData);
                }
                bluetoothSPPCode.ConnectDevice(device.DeviceID);
            }
        }

        /// <summary>
        /// 斷開連線
        /// </summary>
        public void Disconnect()
        {
            // Uses the type stored by Connect, so it disconnects through whichever transport
            // BluetoothTypeProp names at call time.
            if (BluetoothTypeProp == Types.BluetoothType.BluetoothBLE)
            {
                bluetoothLECode.DisconnectDevice();
            }
            else
            {
                bluetoothSPPCode.DisconnectDevice();
            }
        }

        #endregion


        #region 掃條碼

        /// <summary>
        /// 開始掃條碼
        /// </summary>
        public void StartScan()
        {
            if (BluetoothTypeProp == Types.BluetoothType.BluetoothBLE)
            {
                // The stop command goes out before the start command, with a 200 ms Thread.Sleep
                // between them that blocks the calling thread; a start is therefore preceded by a
                // stop even when no scan is running.
                bluetoothLECode.SendData(System.Text.Encoding.ASCII.GetBytes(STOP_SCAN));
                System.Threading.Thread.Sleep(200);
                bluetoothLECode.SendData(System.Text.Encoding.ASCII.GetBytes(START_SCAN));
            }
            else
            {
                bluetoothSPPCode.SendData(System.Text.Encoding.ASCII.GetBytes(STOP_SCAN));
                System.Threading.Thread.Sleep(200);
                bluetoothSPPCode.SendData(System.Text.Encoding.ASCII.GetBytes(START_SCAN));
            }
        }

        /// <summary>
        /// 停止掃條碼
        /// </summary>
        public void StopScan()
        {
            if (BluetoothTypeProp == Types.BluetoothType.BluetoothBLE)
            {
                bluetoothLECode.SendData(System.Text.Encoding.ASCII.GetBytes(STOP_SCAN));
            }
            else
            {
                bluetoothSPPCode.SendData(System.Text.Encoding.ASCII.GetBytes(STOP_SCAN));
            }
        }

        #endregion


        #region 要求資訊

        /// <summary>
        /// 取得iFinger電池指數，取得後會觸發WhenReceivedData事件
        /// </summary>
        public void GetBattery()
        {
            // The reply is not returned here. It arrives later through ReceivedData, which raises
            // whenReceivedBattery when the text contains "battery" and then raises
            // whenReceivedData.
            if (BluetoothTypeProp == Types.BluetoothType.BluetoothBLE)
            {
                bluetoothLECode.SendData(System.Text.Encoding.ASCII.GetBytes(ELECT_QUANT));
            }
            else
            {
                bluetoothSPPCode.SendData(System.Text.Encoding.ASCII.GetBytes(ELECT_QUANT));
            }
        }

        /// <summary>
        /// 取得iFinger韌體版本，取得後會觸發WhenReceivedData事件
        /// </summary>
        public void GetFirmwareVersion()
        {
            // The reply arrives through ReceivedData; whenReceivedFirmwareVersion fires only if
            // the reply text contains "AsReader Finger-Type", otherwise the reply is reported as
            // barcode data.
            if (BluetoothTypeProp == Types.BluetoothType.BluetoothBLE)
            {
                bluetoothLECode.SendData(System.Text.Encoding.ASCII.GetBytes(FIRM_VER));
            }
            else
            {
                bluetoothSPPCode.SendData(System.Text.Encoding.ASCII.GetBytes(FIRM_VER));
            }
        }

        /// <summary>
        /// 取得SDK版本
        /// </summary>
        public String GetSDKVersion()
        {
            return SDKVERSION;
        }

        #endregion


        #region 傳送自訂指令

        /// <summary>
        /// 送出自訂指令
        /// </summary>
        /// <param name="data">指令的Byte陣列</param>
        public void SendData(byte[] data)
        {
            // The bytes are passed to the transport unchanged, and any reply comes back through
            // ReceivedData, so it may be sorted as a battery, firmware or barcode message.
            if (BluetoothTypeProp == Types.BluetoothType.BluetoothBLE)
            {
                bluetoothLECode.SendData(data);
            }
            else
            {
                bluetoothSPPCode.SendData(data);
            }
        }

        #endregion

        /// <summary>
        /// 取得已連線的的裝置
        /// </summary>
        /// <returns>已連線的裝置</returns>
        public BluetoothDevice GetBluetoothDevice()
        {
            // Returns null until Connect has been called.
            return BluetoothDeviceProp;
        }
    }
}
