// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth (with GenericAttributeProfile and Rfcomm),
// which does not run off Windows: LE and classic devices are the stand-in scanners in range (Stubs.Scanner).
using System;
using System.Collections.Generic;
using Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Foundation;
using Windows.Networking;
using Buffer = Windows.Storage.Streams.Buffer;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    public enum BluetoothCacheMode
    {
        Uncached
    }

    public class BluetoothLEDevice : IDisposable
    {
        private readonly Scanner scanner;
        private bool disposed;

        private BluetoothLEDevice(Scanner scanner)
        {
            this.scanner = scanner;
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            // The Windows Runtime method returns an Advanced Query Syntax filter string; this stub
            // returns a short fixed text naming only the kind and pairing state.
            return "BluetoothLE Paired=" + pairingState;
        }

        // Fails on what is no device id; gives null when no LE device with that id is in range
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            if (!Guid.TryParse(deviceId, out _)) return new AsyncOperation<BluetoothLEDevice>(new ArgumentException("Not a device id: " + deviceId));
            Scanner scanner = Scanner.Find(deviceId, true);
            BluetoothLEDevice device = scanner == null ? null : new BluetoothLEDevice(scanner);
            scanner?.Attach(device);
            return new AsyncOperation<BluetoothLEDevice>(device);
        }

        internal Scanner Scanner => scanner;

        public string DeviceId => scanner.Id;

        public string Name => scanner.Name;

        public BluetoothConnectionStatus ConnectionStatus => !disposed && scanner.IsInRange ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        internal void OnConnectionStatusChanged()
        {
            ConnectionStatusChanged?.Invoke(this, null);
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            List<GattDeviceService> services = new List<GattDeviceService>();
            if (serviceUuid == Scanner.ServiceUuid && ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                services.Add(new GattDeviceService(this));
            }
            // The Windows Runtime result also carries a Status and a ProtocolError; this one holds
            // only the list, left empty for another uuid or a device out of range.
            return new AsyncOperation<GattDeviceServicesResult>(new GattDeviceServicesResult(services));
        }

        public void Dispose()
        {
            disposed = true;
            scanner.Detach(this);
        }
    }

    public class BluetoothDevice
    {
        private readonly Scanner scanner;

        private BluetoothDevice(Scanner scanner)
        {
            this.scanner = scanner;
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return "Bluetooth Paired=" + pairingState;
        }

        // Fails on what is no device id; gives null when no classic device with that id is in range
        public static IAsyncOperation<BluetoothDevice> FromIdAsync(string deviceId)
        {
            if (!Guid.TryParse(deviceId, out _)) return new AsyncOperation<BluetoothDevice>(new ArgumentException("Not a device id: " + deviceId));
            Scanner scanner = Scanner.Find(deviceId, false);
            return new AsyncOperation<BluetoothDevice>(scanner == null ? null : new BluetoothDevice(scanner));
        }

        public string Name => scanner.Name;

        public IAsyncOperation<RfcommDeviceServicesResult> GetRfcommServicesAsync(BluetoothCacheMode cacheMode)
        {
            List<RfcommDeviceService> services = new List<RfcommDeviceService>();
            if (scanner.IsInRange)
            {
                services.Add(new RfcommDeviceService(new HostName(scanner.Id), Scanner.SerialPortService));
            }
            return new AsyncOperation<RfcommDeviceServicesResult>(new RfcommDeviceServicesResult(services));
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable
    }

    public enum GattProtectionLevel
    {
        Plain
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    // The scanner's service: a write and a notify characteristic
    public class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice device;

        internal GattDeviceService(BluetoothLEDevice device)
        {
            this.device = device;
        }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            List<GattCharacteristic> characteristics = new List<GattCharacteristic>();
            if (characteristicUuid == Scanner.WriteUuid || characteristicUuid == Scanner.NotifyUuid)
            {
                characteristics.Add(new GattCharacteristic(device, characteristicUuid));
            }
            return new AsyncOperation<GattCharacteristicsResult>(new GattCharacteristicsResult(characteristics));
        }

        // The link ends with its device
        public void Dispose()
        {
        }
    }

    public class GattCharacteristic
    {
        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid)
        {
            Device = device;
            Uuid = uuid;
        }

        internal BluetoothLEDevice Device { get; }

        public Guid Uuid { get; }

        public GattProtectionLevel ProtectionLevel { get; set; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal void OnValueChanged(byte[] value)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new Buffer(value)));
        }

        // Notify on the notify characteristic sends the scanner's replies to ValueChanged
        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (Uuid != Scanner.NotifyUuid || Device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                return Status(GattCommunicationStatus.Unreachable);
            }
            Device.Scanner.Subscribe(this, clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify);
            return Status(GattCommunicationStatus.Success);
        }

        // Bytes written to the write characteristic reach the scanner
        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(Buffer value)
        {
            if (Uuid != Scanner.WriteUuid || Device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                return Status(GattCommunicationStatus.Unreachable);
            }
            Device.Scanner.Receive(value.Bytes);
            return Status(GattCommunicationStatus.Success);
        }

        private static IAsyncOperation<GattCommunicationStatus> Status(GattCommunicationStatus status)
        {
            return new AsyncOperation<GattCommunicationStatus>(status);
        }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(Buffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public Buffer CharacteristicValue { get; }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(IReadOnlyList<RfcommDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<RfcommDeviceService> Services { get; }
    }

    public class RfcommDeviceService : IDisposable
    {
        internal RfcommDeviceService(HostName connectionHostName, string connectionServiceName)
        {
            ConnectionHostName = connectionHostName;
            ConnectionServiceName = connectionServiceName;
        }

        public HostName ConnectionHostName { get; }

        public string ConnectionServiceName { get; }

        // The link ends with its socket
        public void Dispose()
        {
        }
    }
}
