// Stand-in for the ASR-023B scanner (a device, not rebuilt) and the Bluetooth radio it is in.
// A caller makes a scanner, brings it in range, renames it and takes it out of range; the Windows Runtime
// stand-ins beside it find it there, and it answers the SDK's commands from the values it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace Stubs
{
    public class Scanner
    {
        // Its GATT service, with a write and a notify characteristic, and its serial port service
        internal static readonly Guid ServiceUuid = new Guid("0000FFF0-0000-1000-8000-00805F9B34FB");
        internal static readonly Guid NotifyUuid = new Guid("0000FFF1-0000-1000-8000-00805F9B34FB");
        internal static readonly Guid WriteUuid = new Guid("0000FFF2-0000-1000-8000-00805F9B34FB");
        internal const string SerialPortService = "{00001101-0000-1000-8000-00805F9B34FB}";

        // The radio: the devices in range and the watchers listening to it
        private static readonly List<Scanner> inRange = new List<Scanner>();
        private static readonly List<DeviceWatcher> watchers = new List<DeviceWatcher>();

        private readonly List<BluetoothLEDevice> connections = new List<BluetoothLEDevice>();
        private readonly List<GattCharacteristic> subscribers = new List<GattCharacteristic>();
        private SerialLink serial;

        public Scanner(string name, bool lowEnergy)
        {
            Name = name;
            LowEnergy = lowEnergy;
        }

        public string Id { get; } = Guid.NewGuid().ToString();

        public string Name { get; private set; }

        public bool LowEnergy { get; }

        public int Battery { get; set; }

        public string FirmwareVersion { get; set; }

        // The barcode in front of it, if any
        public string Barcode { get; set; }

        // Every command that reached it
        public List<string> Commands { get; } = new List<string>();

        internal string Selector => LowEnergy ? BluetoothLEDevice.GetDeviceSelectorFromPairingState(false) : BluetoothDevice.GetDeviceSelectorFromPairingState(false);

        internal bool IsInRange
        {
            get { lock (inRange) return inRange.Contains(this); }
        }

        public void ComeInRange()
        {
            lock (inRange) inRange.Add(this);
            foreach (DeviceWatcher watcher in Watchers()) watcher.OnAdded(this);
        }

        public void Rename(string name)
        {
            Name = name;
            if (IsInRange)
            {
                foreach (DeviceWatcher watcher in Watchers()) watcher.OnUpdated(this);
            }
        }

        // Drops its connections: LE devices report Disconnected, a serial link closes
        public void GoOutOfRange()
        {
            lock (inRange)
            {
                if (!inRange.Remove(this)) return;
            }
            foreach (DeviceWatcher watcher in Watchers()) watcher.OnRemoved(this);
            BluetoothLEDevice[] dropped;
            lock (connections) dropped = connections.ToArray();
            foreach (BluetoothLEDevice device in dropped) device.OnConnectionStatusChanged();
            serial?.Dispose();
        }

        internal static Scanner Find(string id, bool lowEnergy)
        {
            lock (inRange) return inRange.FirstOrDefault(s => s.Id == id && s.LowEnergy == lowEnergy);
        }

        // Starts telling the watcher of devices that come, are renamed and go; gives those in range now
        internal static Scanner[] Listen(DeviceWatcher watcher)
        {
            lock (inRange)
            {
                watchers.Add(watcher);
                return inRange.ToArray();
            }
        }

        internal static void StopListening(DeviceWatcher watcher)
        {
            lock (inRange) watchers.Remove(watcher);
        }

        private static DeviceWatcher[] Watchers()
        {
            lock (inRange) return watchers.ToArray();
        }

        internal void Attach(BluetoothLEDevice device)
        {
            lock (connections) connections.Add(device);
        }

        internal void Detach(BluetoothLEDevice device)
        {
            lock (connections) connections.Remove(device);
            lock (subscribers) subscribers.RemoveAll(c => c.Device == device);
        }

        internal void Subscribe(GattCharacteristic characteristic, bool notify)
        {
            lock (subscribers)
            {
                subscribers.Remove(characteristic);
                if (notify) subscribers.Add(characteristic);
            }
        }

        internal void Connect(SerialLink link)
        {
            serial = link;
        }

        // Answers a command from its values: over LE to the subscribed characteristics, else over the serial link
        internal void Receive(byte[] command)
        {
            string text = Encoding.Latin1.GetString(command);
            lock (Commands) Commands.Add(text);
            string reply = null;
            switch (text)
            {
                case "%%ELECT-QUANT": reply = "battery " + Battery; break;
                case "%%FIRM-VER": reply = "AsReader Finger-Type " + FirmwareVersion; break;
                case "%%TRIG-ON": reply = Barcode; break;
            }
            if (string.IsNullOrEmpty(reply)) return;

            byte[] bytes = Encoding.ASCII.GetBytes(reply);
            if (LowEnergy)
            {
                GattCharacteristic[] notified;
                lock (subscribers) notified = subscribers.ToArray();
                foreach (GattCharacteristic characteristic in notified) characteristic.OnValueChanged(bytes);
            }
            else
            {
                serial?.Deliver(bytes);
            }
        }
    }

    // A serial link between a socket and a scanner: what the socket writes reaches the scanner, what the scanner sends waits to be read
    internal class SerialLink : IInputStream, IOutputStream
    {
        private readonly Scanner scanner;
        private readonly Channel<byte[]> incoming = Channel.CreateUnbounded<byte[]>();
        private readonly List<byte> pending = new List<byte>();
        private bool closed;

        internal SerialLink(Scanner scanner)
        {
            this.scanner = scanner;
            scanner.Connect(this);
        }

        internal void Deliver(byte[] bytes)
        {
            incoming.Writer.TryWrite(bytes);
        }

        /// <summary>
        /// Returns the bytes it read, unlike Windows' IInputStream.ReadAsync, which fills a given
        /// buffer.
        /// </summary>
        public async Task<byte[]> ReadAsync(uint count)
        {
            if (pending.Count == 0 && await incoming.Reader.WaitToReadAsync())
            {
                while (incoming.Reader.TryRead(out byte[] bytes)) pending.AddRange(bytes);
            }
            byte[] read = pending.Take((int)count).ToArray();
            pending.RemoveRange(0, read.Length);
            return read;
        }

        /// <summary>
        /// Synchronous here; Windows' IOutputStream offers only WriteAsync and FlushAsync.
        /// </summary>
        public void Write(byte[] bytes)
        {
            if (closed) throw new IOException("The link is closed");
            scanner.Receive(bytes);
        }

        public void Dispose()
        {
            closed = true;
            incoming.Writer.TryComplete();
        }
    }
}
