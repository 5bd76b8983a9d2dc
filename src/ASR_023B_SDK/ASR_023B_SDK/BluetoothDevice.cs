/*
 * Plain data holder built by AsFingerManager from discovery results and passed to
 * AsFinger.Connect.
 */
using System;

namespace ASR_023B_SDK
{
    public class BluetoothDevice
    {
        //裝置識別碼
        public String DeviceID { get; set; }
        //裝置名稱
        public String DeviceName { get; set; }
        //裝置連線方式
        public Types.BluetoothType DeviceBluetoothType { get; set; }
    }
}
