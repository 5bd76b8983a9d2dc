/*
 * Names the two Bluetooth transport kinds, SPP and BLE, as numbered values.
 */
namespace ASR_023B_SDK
{
    public class Types
    {
        public enum BluetoothType
        {
            BluetoothSPP = 0,
            BluetoothBLE = 1,
        }
    }
}
