using System;
using System.Text;
using System.Threading;
using Stubs;

namespace ASR_023B_SDK.Example
{
    // The calling app's part, on a stand-in scanner: dotnet run --project example -- ble|spp BARCODE
    public class Program
    {
        public static void Main(string[] args)
        {
            bool lowEnergy = args[0] == "ble";
            Types.BluetoothType type = lowEnergy ? Types.BluetoothType.BluetoothBLE : Types.BluetoothType.BluetoothSPP;
            new Scanner("ASR-023B-0001", lowEnergy) { Battery = 80, FirmwareVersion = "2.0.1", Barcode = args[1] }.ComeInRange();
            // A second device in range, so the search can report more than one device.
            new Scanner("Headset", lowEnergy).ComeInRange();

            AsFingerManager manager = AsFingerManager.SharedAsFingerManager();
            AsFinger finger = AsFinger.SharedAsFinger();
            BluetoothDevice found = null;
            ManualResetEventSlim listed = new ManualResetEventSlim();
            // The handler stores the first device and releases the wait below, so Connect only
            // runs once a list has arrived.
            manager.whenReceivedBluetoothDevice = devices =>
            {
                foreach (BluetoothDevice device in devices) Console.WriteLine("Found: " + device.DeviceName + " (" + device.DeviceBluetoothType + ")");
                found = devices[0];
                listed.Set();
            };
            // Set before Connect so the connection report and early data are printed.
            finger.whenAsFingerIsConnected = isConnected => Console.WriteLine("Connected: " + isConnected);
            finger.whenReceivedData = data => Console.WriteLine("Data: " + Encoding.ASCII.GetString(data));
            finger.whenReceivedBarcodeData = data => Console.WriteLine("Barcode: " + Encoding.ASCII.GetString(data));
            finger.whenReceivedBattery = battery => Console.WriteLine("Battery: " + battery);
            finger.whenReceivedFirmwareVersion = ver => Console.WriteLine("Firmware: " + ver);

            // The type chosen from the first argument decides which of the two radios is searched.
            manager.StartSearching(type);
            listed.Wait();
            manager.StopSearching();
            finger.Connect(found);
            // Each sleep gives the asynchronous reply time to reach its callback before the next
            // call.
            Thread.Sleep(500);

            Console.WriteLine(finger.GetSDKVersion());
            Console.WriteLine("Device: " + finger.GetBluetoothDevice().DeviceName);
            finger.GetFirmwareVersion();
            Thread.Sleep(300);
            finger.GetBattery();
            Thread.Sleep(300);
            finger.StartScan();
            Thread.Sleep(300);
            finger.StopScan();
            Thread.Sleep(300);
            finger.SendData(Encoding.ASCII.GetBytes("%%BEEP-ON"));
            Thread.Sleep(300);
            finger.Disconnect();
            // Keeps the process alive long enough for the disconnect report to print.
            Thread.Sleep(500);
        }
    }
}
