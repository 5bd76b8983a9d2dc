using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ASR_023B_SDK;
using Stubs;
using Xunit;

// The SDK's classes are singletons
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASR_023B_SDK.Tests
{
    // The calling app's jobs, through AsFingerManager and AsFinger, on the stand-in scanners
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Both are shared singletons, so callbacks set here replace those left by earlier test
        /// instances.
        /// </summary>
        private readonly AsFingerManager manager = AsFingerManager.SharedAsFingerManager();
        private readonly AsFinger finger = AsFinger.SharedAsFinger();
        private readonly List<Scanner> scanners = new List<Scanner>();
        /// <summary>
        /// Holds each true or false connection report in the order the SDK gave them.
        /// </summary>
        private readonly BlockingCollection<bool> connected = new BlockingCollection<bool>();

        public JobTests()
        {
            finger.whenAsFingerIsConnected = connected.Add;
        }

        public void Dispose()
        {
            // A scanner the test already took out of range is harmless here: GoOutOfRange returns
            // at once when it is not in range.
            foreach (Scanner scanner in scanners) scanner.GoOutOfRange();
            // The SDK takes 200 ms to report a lost serial link
            Thread.Sleep(400);
        }

        private Scanner InRange(string name, Types.BluetoothType type)
        {
            // Only BLE makes a low energy scanner; the fixed battery, firmware and barcode values
            // are what the replies are later compared against.
            Scanner scanner = new Scanner(name, type == Types.BluetoothType.BluetoothBLE) { Battery = 87, FirmwareVersion = "1.0.7", Barcode = "4901234567894" };
            scanner.ComeInRange();
            scanners.Add(scanner);
            return scanner;
        }

        private static T Next<T>(BlockingCollection<T> events)
        {
            Assert.True(events.TryTake(out T item, 5000), "no event came");
            return item;
        }

        // Waits past the stray reports that the SDK may still give of an earlier link
        private void Until(bool isConnected)
        {
            // Takes and drops reports until one matches, so false, false, true ends after three
            // takes when waiting for true.
            while (Next(connected) != isConnected) { }
        }

        private Scanner Connect(Types.BluetoothType type)
        {
            // The serial receive loop, an async void method, lives as long as the link: xunit would wait for it
            SynchronizationContext.SetSynchronizationContext(null);
            Scanner scanner = InRange("ASR-023B-01", type);
            BlockingCollection<List<BluetoothDevice>> lists = new BlockingCollection<List<BluetoothDevice>>();
            manager.whenReceivedBluetoothDevice = lists.Add;
            manager.StartSearching(type);
            // Single fails if the list holds no device or more than one with this scanner's id.
            BluetoothDevice device = Next(lists).Single(d => d.DeviceID == scanner.Id);
            manager.StopSearching();
            finger.Connect(device);
            Assert.True(Next(connected));
            return scanner;
        }

        [Theory]
        [InlineData(Types.BluetoothType.BluetoothBLE)]
        [InlineData(Types.BluetoothType.BluetoothSPP)]
        public void SearchListsThisTransportsScannersAsTheyComeChangeAndGo(Types.BluetoothType type)
        {
            Types.BluetoothType other = type == Types.BluetoothType.BluetoothBLE ? Types.BluetoothType.BluetoothSPP : Types.BluetoothType.BluetoothBLE;
            BlockingCollection<List<BluetoothDevice>> lists = new BlockingCollection<List<BluetoothDevice>>();
            manager.whenReceivedBluetoothDevice = lists.Add;
            Scanner scanner = InRange("ASR-023B-01", type);
            // A same-transport device with another name and a scanner on the other transport: the
            // single found device shows neither is listed.
            InRange("Headset", type);
            InRange("ASR-023B-02", other);

            manager.StartSearching(type);
            BluetoothDevice found = Assert.Single(Next(lists));
            Assert.Equal((scanner.Id, "ASR-023B-01", type), (found.DeviceID, found.DeviceName, found.DeviceBluetoothType));

            Scanner late = InRange("ASR-023B-03", type);
            // Each event carries the whole current list, so the late scanner makes it two.
            Assert.Equal(2, Next(lists).Count);
            scanner.Rename("ASR-023B-04");
            // Renaming keeps the scanner's place ahead of the later one.
            Assert.Equal(new[] { "ASR-023B-04", "ASR-023B-03" }, Next(lists).Select(d => d.DeviceName));
            late.GoOutOfRange();
            Assert.Equal(scanner.Id, Assert.Single(Next(lists)).DeviceID);

            manager.StopSearching();
            InRange("ASR-023B-05", type);
            // After StopSearching no list may come, even when a new scanner appears.
            Assert.False(lists.TryTake(out _, 300));
        }

        [Theory]
        [InlineData(Types.BluetoothType.BluetoothBLE)]
        [InlineData(Types.BluetoothType.BluetoothSPP)]
        public void ConnectAndDisconnectReportTheLink(Types.BluetoothType type)
        {
            // What is no device id, and an id that no scanner in range has, fail each time they are tried
            string absent = Guid.NewGuid().ToString();
            // The malformed id makes the stub's FromIdAsync fail and the absent id gives a null
            // device; both must end in a false report.
            foreach (string id in new[] { "not a device id", "not a device id", absent, absent })
            {
                finger.Connect(new BluetoothDevice { DeviceID = id, DeviceName = "ASR-023B-00", DeviceBluetoothType = type });
                Assert.False(Next(connected));
            }

            Scanner scanner = Connect(type);
            finger.Disconnect();
            Assert.False(Next(connected));
            finger.SendData(Encoding.ASCII.GetBytes("%%FIRM-VER"));
            // Empty also shows that connecting sent no command of its own and that SendData after
            // Disconnect reaches nothing.
            Assert.Empty(scanner.Commands);

            // Reconnects to the device the SDK remembers; Until skips stray false reports of the
            // earlier link.
            finger.Connect(finger.GetBluetoothDevice());
            Until(true);
            Scanner other = InRange("ASR-023B-02", type);
            // Connecting to another scanner while linked must move the link, so the next command
            // reaches only the new scanner.
            finger.Connect(new BluetoothDevice { DeviceID = other.Id, DeviceName = other.Name, DeviceBluetoothType = type });
            Until(true);
            finger.SendData(Encoding.ASCII.GetBytes("%%FIRM-VER"));
            Assert.Equal(new[] { "%%FIRM-VER" }, other.Commands);
            other.GoOutOfRange();
            Until(false);
        }

        [Theory]
        [InlineData(Types.BluetoothType.BluetoothBLE)]
        [InlineData(Types.BluetoothType.BluetoothSPP)]
        public void ScanGivesTheBarcode(Types.BluetoothType type)
        {
            Scanner scanner = Connect(type);
            BlockingCollection<byte[]> barcodes = new BlockingCollection<byte[]>();
            BlockingCollection<byte[]> data = new BlockingCollection<byte[]>();
            finger.whenReceivedBarcodeData = barcodes.Add;
            finger.whenReceivedData = data.Add;

            finger.StartScan();
            // The stub answers the trigger command with its barcode, which must arrive both as
            // barcode data and as raw data.
            Assert.Equal(scanner.Barcode, Encoding.ASCII.GetString(Next(barcodes)));
            Assert.Equal(scanner.Barcode, Encoding.ASCII.GetString(Next(data)));
            finger.StopScan();
            // The stub sends no reply to this command, so only the recorded command shows it was
            // sent.
            Assert.Equal("%%TRIG-OFF", scanner.Commands.Last());
        }

        [Theory]
        [InlineData(Types.BluetoothType.BluetoothBLE)]
        [InlineData(Types.BluetoothType.BluetoothSPP)]
        public void GetBatteryGivesTheLevel(Types.BluetoothType type)
        {
            Scanner scanner = Connect(type);
            BlockingCollection<int> levels = new BlockingCollection<int>();
            finger.whenReceivedBattery = levels.Add;

            finger.GetBattery();
            // The stub replies "battery 87"; the SDK must turn that into the number 87.
            Assert.Equal(scanner.Battery, Next(levels));
        }

        [Theory]
        [InlineData(Types.BluetoothType.BluetoothBLE)]
        [InlineData(Types.BluetoothType.BluetoothSPP)]
        public void GetFirmwareVersionGivesTheReply(Types.BluetoothType type)
        {
            Scanner scanner = Connect(type);
            BlockingCollection<string> versions = new BlockingCollection<string>();
            finger.whenReceivedFirmwareVersion = versions.Add;

            finger.GetFirmwareVersion();
            // The whole reply line, prefix included, is expected.
            Assert.Equal("AsReader Finger-Type " + scanner.FirmwareVersion, Next(versions));
        }

        [Theory]
        [InlineData(Types.BluetoothType.BluetoothBLE)]
        [InlineData(Types.BluetoothType.BluetoothSPP)]
        public void SendDataReachesTheScannerUnchanged(Types.BluetoothType type)
        {
            Scanner scanner = Connect(type);

            finger.SendData(Encoding.ASCII.GetBytes("%%BEEP-ON"));
            // Exactly one command: the bytes arrive as written and nothing else was sent after
            // connecting.
            Assert.Equal(new[] { "%%BEEP-ON" }, scanner.Commands);
        }
    }
}
