/*
 * Discovers scanners over BLE or SPP and reports them as BluetoothDevice objects through
 * whenReceivedBluetoothDevice. StartSearching records the chosen type and starts the matching
 * transport's watcher. Both watchers report to WhenDeviceWatched, which converts each
 * DeviceInformation entry and stamps it with the recorded type. StopSearching stops whichever
 * watcher that type names, so it should follow StartSearching with no type change in between.
 */
using System.Collections.Generic;
using Windows.Devices.Enumeration;

namespace ASR_023B_SDK
{
    public class AsFingerManager
    {
        private static readonly object locker = new object();
        private static AsFingerManager uniqueInstance;

        //搜尋到裝置之後回傳的事件
        public delegate void WhenReceivedBluetoothDevice(List<BluetoothDevice> devices);
        public WhenReceivedBluetoothDevice whenReceivedBluetoothDevice;

        //搜尋方式
        private Types.BluetoothType BluetoothTypeProp { get; set; }


        private BluetoothLECode bluetoothLECode = null;
        private BluetoothSPPCode bluetoothSPPCode = null;

        private AsFingerManager()
        {
            bluetoothLECode = BluetoothLECode.SharedBluetoothLECode();
            bluetoothSPPCode = BluetoothSPPCode.SharedBluetoothSPPCode();
            // Both watchers feed the same handler, so results from either transport reach
            // whenReceivedBluetoothDevice.
            bluetoothLECode.whenDeviceWatched += new BluetoothLECode.WhenDeviceWatched(WhenDeviceWatched);
            bluetoothSPPCode.whenDeviceWatched += new BluetoothSPPCode.WhenDeviceWatched(WhenDeviceWatched);
        }

        public static AsFingerManager SharedAsFingerManager()
        {
            // Thread safe singleton
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new AsFingerManager();
                    }
                }
            }

            return uniqueInstance;
        }


        /// <summary>
        /// 處理搜尋到裝置的事件
        /// </summary>
        /// <param name="devices">搜尋到的裝置陣列</param>
        private void WhenDeviceWatched(List<DeviceInformation> devices)
        {
            // Builds a new list for each callback, and an empty input list is forwarded as an
            // empty list. Each entry gets Id as DeviceID and Name as DeviceName; AsFinger.Connect
            // later passes DeviceID to the transport.
            BluetoothDevice d = null;
            List<BluetoothDevice> _devices = new List<BluetoothDevice>();
            foreach (DeviceInformation di in devices)
            {
                d = new BluetoothDevice();
                d.DeviceID = di.Id;
                d.DeviceName = di.Name;
                d.DeviceBluetoothType = BluetoothTypeProp;
                _devices.Add(d);
            }

            if (whenReceivedBluetoothDevice != null)
            {
                whenReceivedBluetoothDevice(_devices);
            }
        }


        /// <summary>
        /// 開始搜尋iFinger藍牙裝置
        /// </summary>
        /// <param name="type">要搜尋的連線方式</param>
        public void StartSearching(Types.BluetoothType type)
        {
            BluetoothTypeProp = type;

            if (type == Types.BluetoothType.BluetoothBLE)
            {
                bluetoothLECode.StartBleDeviceWatcher();
            }
            else
            {
                bluetoothSPPCode.StartSppDeviceWatcher();
            }
        }

        /// <summary>
        /// 停止搜尋iFinger藍牙裝置
        /// </summary>
        public void StopSearching()
        {
            // Before any StartSearching call the property holds the enum's default value, so this
            // stops the watcher for that value.
            if (BluetoothTypeProp == Types.BluetoothType.BluetoothBLE)
            {
                bluetoothLECode.StopBleDeviceWatcher();
            }
            else
            {
                bluetoothSPPCode.StopSppDeviceWatcher();
            }
        }

        /// <summary>
        /// 取得目前搜尋的連線方式
        /// </summary>
        /// <returns>目前搜尋的連線方式</returns>
        public Types.BluetoothType GetSearchBluetoothType()
        {
            return BluetoothTypeProp;
        }
    }
}
