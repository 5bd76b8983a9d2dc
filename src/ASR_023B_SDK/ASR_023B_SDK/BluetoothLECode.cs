/*
 * Discovers nearby Bluetooth LE peripherals whose advertised name starts with "ASR-023B", connects
 * to one, and exchanges raw bytes with it through one GATT service. All callers share one instance
 * holding the watcher, the device list and the current connection. A connection is a chain of
 * WinRT Completed callbacks: open the device, find the service, find the write characteristic,
 * find the read characteristic, then enable notifications on it. Each failure along the chain
 * clears the connecting state and reports false through whenDeviceIsConnected. Success stops the
 * watcher and reports true. After that, notified values arrive through whenReceiveData and
 * SendData writes outgoing bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Security.Cryptography;

namespace ASR_023B_SDK
{
    public class BluetoothLECode
    {
        /// <summary>
        /// Raised with the shared Devices list itself, so a subscriber sees later additions and
        /// removals unless it copies the list.
        /// </summary>
        public delegate void WhenDeviceWatched(List<DeviceInformation> devices);
        public WhenDeviceWatched whenDeviceWatched;
        public delegate void WhenReceiveData(byte[] data);
        public WhenReceiveData whenReceiveData;
        /// <summary>
        /// Raised with false on every failed step, explicit disconnect or link loss, and with true
        /// only once notifications are enabled.
        /// </summary>
        public delegate void WhenDeviceIsConnected(bool isConnected);
        public WhenDeviceIsConnected whenDeviceIsConnected;

        /// <summary>
        /// These are 16-bit Bluetooth UUIDs expanded with the standard Bluetooth base UUID; the
        /// service and both characteristics are looked up by these exact values.
        /// </summary>
        private const string ServiceGuid = "0000FFF0-0000-1000-8000-00805F9B34FB";
        private const string WriteCharacteristicGuid = "0000FFF2-0000-1000-8000-00805F9B34FB";
        private const string ReadCharacteristicGuid = "0000FFF1-0000-1000-8000-00805F9B34FB";
        private const string NotifyCharacteristicGuid = "00002902-0000-1000-8000-00805F9B34FB";
        /// <summary>
        /// Each lookup takes only the first characteristic matching a UUID.
        /// </summary>
        private const int CHARACTERISTIC_INDEX = 0;
        private const GattClientCharacteristicConfigurationDescriptorValue CHARACTERISTIC_NOTIFICATION_TYPE = GattClientCharacteristicConfigurationDescriptorValue.Notify;
        /// <summary>
        /// Holds the device id passed to ConnectDevice, or an empty string when no connection is in
        /// progress or established.
        /// </summary>
        private string CurrentDeviceMAC { get; set; }
        private BluetoothLEDevice CurrentDevice { get; set; }
        private GattDeviceService CurrentService { get; set; }
        private GattCharacteristic CurrentReadCharacteristic { get; set; }
        private GattCharacteristic CurrentWriteCharacteristic { get; set; }
        private GattCharacteristic CurrentNotifyCharacteristic { get; set; }

        /// <summary>
        /// True from the moment ConnectDevice starts a connection until a failure, a disconnect or
        /// a successful notification setup; it suppresses repeated connects to the same id.
        /// </summary>
        private bool isConnecting = false;
        private List<DeviceInformation> Devices = new List<DeviceInformation>();
        private DeviceWatcher deviceWatcher;

        private string CurrentDeviceName = "";
        /// <summary>
        /// Set when the service is found and cleared after the notification descriptor write. While
        /// set, a Disconnected event is not reported again, and EnableNotifications will not retry
        /// on the notify characteristic.
        /// </summary>
        private bool asyncLock = false;
        private static BluetoothLECode uniqueInstance;
        private static readonly object locker = new object();
        /// <summary>
        /// The constructor is private, so every caller shares the single instance returned by
        /// SharedBluetoothLECode.
        /// </summary>
        private BluetoothLECode()
        { }

        public static BluetoothLECode SharedBluetoothLECode()
        {
            if (uniqueInstance == null)
            {
                // The second null check inside the lock stops two threads that both saw null from
                // creating two instances.
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new BluetoothLECode();
                    }
                }
            }
            return uniqueInstance;
        }
       
        /// <summary>
        /// Each call replaces deviceWatcher with a new watcher and empties Devices. Results arrive
        /// only through the Added, Updated and Removed handlers below.
        /// </summary>
        public void StartBleDeviceWatcher()
        {
            // Additional properties we would like about the device.
            // Property strings are documented here https://msdn.microsoft.com/en-us/library/windows/desktop/ff521659(v=vs.85).aspx
            string[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" };

            // Get all kinds of various BLE devices, not just HR.
            deviceWatcher =
                    DeviceInformation.CreateWatcher(
                            BluetoothLEDevice.GetDeviceSelectorFromPairingState(false),
                            requestedProperties,
                            DeviceInformationKind.AssociationEndpoint);
          

            // Register event handlers before starting the watcher.
            // Added, Updated and Removed are required to get all nearby devices
            Devices.Clear();
            // Each call attaches these handlers to the newly created watcher.
            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Removed += DeviceWatcher_Removed;

            // Start the watcher.
            deviceWatcher.Start();

        }

        /// <summary>
        /// Safe to call when no watcher exists. Afterwards deviceWatcher is null, and a new scan
        /// needs StartBleDeviceWatcher again.
        /// </summary>
        public void StopBleDeviceWatcher()
        {
            

            if (deviceWatcher != null)
            {
                // Stop the watcher.
              
                if (DeviceWatcherStatus.Started == deviceWatcher.Status || DeviceWatcherStatus.EnumerationCompleted == deviceWatcher.Status)
                {
                    // Stop is only permitted while the watcher is Started or EnumerationCompleted.
                    // Other states skip the call but still drop the reference.
                    deviceWatcher.Stop();
                }
                deviceWatcher = null;
            }
        }

        /// <summary>
        /// Ignores any device whose name lacks the "ASR-023B" prefix. Duplicate ids are not added
        /// twice, but the callback still fires, so subscribers may get the same list repeatedly.
        /// </summary>
        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {

            if (!args.Name.StartsWith("ASR-023B"))
            {
                return;
            }

            if (!Devices.Exists(d => d.Id == args.Id))
            {
                Devices.Add(args);
            }

            if (whenDeviceWatched != null)
            {
                whenDeviceWatched(Devices);
            }

        }


        /// <summary>
        /// Applies property changes, such as the connected flag, to the matching stored entry and
        /// republishes the list. Updates for devices not in the list are ignored.
        /// </summary>
        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            foreach (DeviceInformation d in Devices)
            {
                if (args.Id == d.Id)
                {
                    d.Update(args);
                    if (whenDeviceWatched != null)
                    {
                        whenDeviceWatched(Devices);
                    }
                    // Only one entry can share an id, so the search ends at the first match.
                    break;
                }
            }

        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {

            foreach (DeviceInformation d in Devices)
            {
                if (args.Id == d.Id)
                {
                    // Removing from the list being enumerated is allowed only because the loop
                    // breaks right after. Continuing would make the enumerator throw.
                    Devices.Remove(d);
                    if (whenDeviceWatched != null)
                    {
                        whenDeviceWatched(Devices);
                    }
                    break;
                }
            }
        }
     

        /// <summary>
        /// Returns as soon as the asynchronous device open has been started, not when the link is
        /// ready. The connect result comes later through whenDeviceIsConnected.
        /// </summary>
        public async Task ConnectDevice(string deviceId)
        {
            // A second request for the id already being connected is ignored while that attempt is
            // still running.
            if (isConnecting && CurrentDeviceMAC == deviceId)
            {
                return;
            }
            else
            {
                // This is also a no-op when the same device already has its service and both
                // characteristics, meaning it is fully connected.
                if (CurrentDeviceMAC != "" && CurrentDevice != null && CurrentDevice.DeviceId == deviceId && CurrentService != null && CurrentReadCharacteristic !=null && CurrentWriteCharacteristic !=null)
                {
                    return;
                }
            }

            // Tears down any previous connection before opening a new one. Handlers are detached
            // before disposal so the old device and characteristic stop calling into this
            // instance.
            if (CurrentDevice != null)
            {
                CurrentDevice.ConnectionStatusChanged -= CurrentDevice_ConnectionStatusChanged;
                CurrentDevice.Dispose();
                CurrentDevice = null;
            }

            if (CurrentService != null)
            {
                CurrentService.Dispose();
                CurrentService = null;
            }

            if (CurrentReadCharacteristic != null)
            {
                CurrentReadCharacteristic.ValueChanged -= Characteristic_ValueChanged;
            }
            CurrentReadCharacteristic = null;
            CurrentWriteCharacteristic = null;


            // Blocks the calling thread for 200 ms between teardown and the new open.
            System.Threading.Thread.Sleep(200);

            // State is set before the open starts, so a repeated call for the same id during the
            // open hits the early return above.
            CurrentDeviceMAC = deviceId;
            isConnecting = true;

            try
            {
                // The next step, service discovery, runs inside this Completed callback. A null
                // result, such as an id that matches no device, takes the failure branch.
                BluetoothLEDevice.FromIdAsync(deviceId).Completed = async (asyncInfo, asyncStatus) =>
                {
                    if (asyncStatus == AsyncStatus.Completed && asyncInfo.GetResults() != null)
                    {
                        CurrentDevice = asyncInfo.GetResults();
                        CurrentDeviceName = CurrentDevice.Name;
                        CurrentDevice.ConnectionStatusChanged += CurrentDevice_ConnectionStatusChanged;

                        await SelectDeviceService();

                    }
                    else
                    {
                        isConnecting = false;
                        CurrentDeviceMAC = "";
                        if (whenDeviceIsConnected != null)
                        {
                            whenDeviceIsConnected(false);
                        }
                    }
                };


            }
            catch (Exception e)
            {
                // Only exceptions thrown while starting the operation land here. Failures inside
                // the callback are handled in its else branch.
                isConnecting = false;
                CurrentDeviceMAC = "";
                Log.Error("BLE: No device found" + e.ToString());

                if (whenDeviceIsConnected != null)
                {
                    whenDeviceIsConnected(false);
                }
            }



        }

        /// <summary>
        /// Releases the service and device and clears every connection field. It always reports
        /// false, even if nothing was connected.
        /// </summary>
        public void DisconnectDevice()
        {
            if (CurrentReadCharacteristic != null)
            {
                CurrentReadCharacteristic.ValueChanged -= Characteristic_ValueChanged;
            }

            if (CurrentService != null)
            {
                CurrentService.Dispose();
                CurrentService = null;
            }

            if (CurrentDevice != null)
            {
                CurrentDevice.ConnectionStatusChanged -= CurrentDevice_ConnectionStatusChanged;
                CurrentDevice.Dispose();
                CurrentDevice = null;
            }

            CurrentReadCharacteristic = null;
            CurrentWriteCharacteristic = null;
            CurrentNotifyCharacteristic = null;
            isConnecting = false;
            CurrentDeviceMAC = "";

            if (whenDeviceIsConnected != null)
            {
                whenDeviceIsConnected(false);
            }
        }

        /// <summary>
        /// When the device being tracked drops, the loss is reported once, then further reports are
        /// held back by asyncLock. If no device is tracked any more, every Disconnected event is
        /// reported.
        /// </summary>
        private void CurrentDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected && CurrentDevice != null)
            {
                if (!asyncLock)
                {
                    if (whenDeviceIsConnected != null)
                    {
                        whenDeviceIsConnected(false);
                    }
                    asyncLock = true;
                    isConnecting = false;
                    CurrentDeviceMAC = "";
                }
            }
            else if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                if (whenDeviceIsConnected != null)
                {
                    whenDeviceIsConnected(false);
                }
            }
        }

        /// <summary>
        /// Uses the first service matching ServiceGuid and hands off to write-characteristic
        /// discovery. It has no return value; the outcome is reported through the callbacks.
        /// </summary>
        private async Task SelectDeviceService()
        {
            Guid guid = new Guid(ServiceGuid);

            CurrentDevice.GetGattServicesForUuidAsync(guid).Completed = (asyncInfo, asyncStatus) =>
            {
                if (asyncStatus == AsyncStatus.Completed)
                {
                    try
                    {
                        GattDeviceServicesResult result = asyncInfo.GetResults();
                        if (result.Services.Count > 0)
                        {
                            CurrentService = result.Services[0];
                            if (CurrentService != null)
                            {
                                // Setting asyncLock here means a Disconnected event during
                                // characteristic discovery leaves the state unchanged until
                                // EnableNotifications clears the flag.
                                asyncLock = true;
                                // This call is not awaited, so the chain continues from WinRT
                                // completion callbacks rather than from this method.
                                GetCurrentWriteCharacteristic();
                            }
                        }
                        else
                        {
                            isConnecting = false;
                            CurrentDeviceMAC = "";
                            Log.Info("BLE: Services count = 0(" + CurrentDeviceName + ")");
                            if (whenDeviceIsConnected != null)
                            {
                                whenDeviceIsConnected(false);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        isConnecting = false;
                        CurrentDeviceMAC = "";
                        Log.Error("BLE: No service found(" + CurrentDeviceName + ")");
                        if (whenDeviceIsConnected != null)
                        {
                            whenDeviceIsConnected(false);
                        }
                    }

                }
                else
                {
                    isConnecting = false;
                    CurrentDeviceMAC = "";
                    if (whenDeviceIsConnected != null)
                    {
                        whenDeviceIsConnected(false);
                    }
                }

            };


        }

        /// <summary>
        /// The write characteristic must be found first. Only then does the read characteristic
        /// lookup start, so CurrentWriteCharacteristic is set before the final check in
        /// GetCurrentReadCharacteristic.
        /// </summary>
        private async Task GetCurrentWriteCharacteristic()
        {
            Guid guid = new Guid(WriteCharacteristicGuid);
            CurrentService.GetCharacteristicsForUuidAsync(guid).Completed = async (asyncInfo, asyncStatus) =>
            {
                if (asyncStatus == AsyncStatus.Completed)
                {
                    GattCharacteristicsResult result = asyncInfo.GetResults();
                    if (result.Characteristics.Count > 0)
                    {
                        CurrentWriteCharacteristic = result.Characteristics[CHARACTERISTIC_INDEX];
                        GetCurrentReadCharacteristic();
                    }
                    else
                    {
                        isConnecting = false;
                        CurrentDeviceMAC = "";
                        Log.Info("CurrentWriteCharacteristic count = 0(" + CurrentDeviceName + ")");
                        if (whenDeviceIsConnected != null)
                        {
                            whenDeviceIsConnected(false);
                        }
                    }
                }
                else
                {
                    isConnecting = false;
                    CurrentDeviceMAC = "";
                    if (whenDeviceIsConnected != null)
                    {
                        whenDeviceIsConnected(false);
                    }
                }
            };
        }

        /// <summary>
        /// Subscribes to ValueChanged before notifications are enabled, so no early notification is
        /// missed. The connection counts as established only when the descriptor write succeeds and
        /// both characteristics are present.
        /// </summary>
        private async Task GetCurrentReadCharacteristic()
        {
            Guid guid = new Guid(ReadCharacteristicGuid);
            CurrentService.GetCharacteristicsForUuidAsync(guid).Completed = async (asyncInfo, asyncStatus) =>
            {
                if (asyncStatus == AsyncStatus.Completed)
                {
                    GattCharacteristicsResult result = asyncInfo.GetResults();
                    if (result.Characteristics.Count > 0)
                    {
                        CurrentReadCharacteristic = result.Characteristics[CHARACTERISTIC_INDEX];
                        // Plain requests no encryption or authentication for access to this
                        // characteristic.
                        CurrentReadCharacteristic.ProtectionLevel = GattProtectionLevel.Plain;
                        CurrentReadCharacteristic.ValueChanged += Characteristic_ValueChanged;
                        if (await EnableNotifications(CurrentReadCharacteristic) && CurrentReadCharacteristic != null && CurrentWriteCharacteristic != null)
                        {
                            // Scanning stops once connected, so the watcher must be restarted to
                            // find other devices.
                            StopBleDeviceWatcher();
                            if (whenDeviceIsConnected != null)
                            {
                                whenDeviceIsConnected(true);
                                isConnecting = false;
                            }
                        }
                        
                    }
                    else
                    {
                        isConnecting = false;
                        CurrentDeviceMAC = "";
                        Log.Info("CurrentReadCharacteristic count = 0(" + CurrentDeviceName + ")");
                        if (whenDeviceIsConnected != null)
                        {
                            whenDeviceIsConnected(false);
                        }
                    }
                }
                else
                {
                    isConnecting = false;
                    CurrentDeviceMAC = "";
                    if (whenDeviceIsConnected != null)
                    {
                        whenDeviceIsConnected(false);
                    }
                }

            };
        }

        /// <summary>
        /// Turns the WinRT Completed callback into an awaitable bool with a TaskCompletionSource.
        /// Each branch that finishes sets the result once, and failures also report false through
        /// whenDeviceIsConnected.
        /// </summary>
        private async Task<bool> EnableNotifications(GattCharacteristic characteristic)
        {
            TaskCompletionSource<bool> enabled = new TaskCompletionSource<bool>();
            characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(CHARACTERISTIC_NOTIFICATION_TYPE).Completed = async (asyncInfo, asyncStatus) =>
              {
                  if (asyncStatus == AsyncStatus.Completed)
                  {
                      GattCommunicationStatus status = asyncInfo.GetResults();
                      // Unreachable triggers a second attempt on CurrentNotifyCharacteristic, but
                      // only when it is set and asyncLock is clear. A successful retry counts as
                      // success.
                      if (status == GattCommunicationStatus.Unreachable)
                      {
                          if (CurrentNotifyCharacteristic != null  && !asyncLock)
                          {
                              status = await EnableNotifications(CurrentNotifyCharacteristic) ? GattCommunicationStatus.Success : status;
                          }
                      }
                      // Clearing the flag here lets ConnectionStatusChanged report the next
                      // disconnect.
                      asyncLock = false;
                      if (status != GattCommunicationStatus.Success)
                      {
                          isConnecting = false;
                          CurrentDeviceMAC = "";
                          if (whenDeviceIsConnected != null)
                          {
                              whenDeviceIsConnected(false);
                          }
                      }
                      enabled.SetResult(status == GattCommunicationStatus.Success);
                  }
                  else
                  {
                      isConnecting = false;
                      CurrentDeviceMAC = "";
                      if (whenDeviceIsConnected != null)
                      {
                          whenDeviceIsConnected(false);
                      }
                      enabled.SetResult(false);
                  }
              };
            return await enabled.Task;
        }


        /// <summary>
        /// Every subscribed characteristic calls this handler, so the Uuid check passes on only
        /// values from the read characteristic. The notified buffer is copied into a new byte array
        /// for the callback.
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {

            if (sender.Uuid == new Guid(ReadCharacteristicGuid))
            {
                byte[] data;
                CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out data);
                if (whenReceiveData != null)
                {
                    whenReceiveData(data);
                }


            }
        }

        /// <summary>
        /// Does nothing when no write characteristic is held, for example before connecting or
        /// after DisconnectDevice. A failed write is only logged, with the bytes decoded as ASCII,
        /// and is not reported to the caller.
        /// </summary>
        public async Task SendData(byte[] data)
        {


            if (CurrentWriteCharacteristic != null)
            {
                GattCommunicationStatus status = await CurrentWriteCharacteristic.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(data));

                if (status != GattCommunicationStatus.Success)
                {
                    Log.Error("BLE: Send data failed." + Encoding.ASCII.GetString(data));
                }

            }
        }
    }
}
