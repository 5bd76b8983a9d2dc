// Stand-in for the Windows Runtime's Windows.Devices.Enumeration, which does not run off Windows:
// a watcher sees the stand-in devices in range (Stubs.Scanner) that its selector names.
using System.Collections.Generic;
using Stubs;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint
    }

    public enum DeviceWatcherStatus
    {
        Created,
        Started,
        EnumerationCompleted,
        Stopped
    }

    public class DeviceInformation
    {
        internal DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; private set; }

        public void Update(DeviceInformationUpdate updateInfo)
        {
            Name = updateInfo.Name;
        }

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            // The stub ignores additionalProperties and kind, which the real CreateWatcher uses to
            // choose what is enumerated.
            return new DeviceWatcher(aqsFilter);
        }
    }

    public class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        internal string Name { get; }
    }

    public class DeviceWatcher
    {
        private readonly string selector;

        internal DeviceWatcher(string selector)
        {
            this.selector = selector;
        }

        public DeviceWatcherStatus Status { get; private set; }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        // Raises Added for each device in range, then follows the radio until Stop
        public void Start()
        {
            Status = DeviceWatcherStatus.Started;
            foreach (Scanner device in Scanner.Listen(this))
            {
                // Unlike the real Start, which returns at once and raises events on another
                // thread, this raises Added on the caller's thread before returning.
                OnAdded(device);
            }
            // The real watcher also raises EnumerationCompleted at this point, and this stub has
            // no such event.
            Status = DeviceWatcherStatus.EnumerationCompleted;
        }

        public void Stop()
        {
            Scanner.StopListening(this);
            Status = DeviceWatcherStatus.Stopped;
        }

        internal void OnAdded(Scanner device)
        {
            if (device.Selector == selector) Added?.Invoke(this, new DeviceInformation(device.Id, device.Name));
        }

        internal void OnUpdated(Scanner device)
        {
            if (device.Selector == selector) Updated?.Invoke(this, new DeviceInformationUpdate(device.Id, device.Name));
        }

        internal void OnRemoved(Scanner device)
        {
            if (device.Selector == selector) Removed?.Invoke(this, new DeviceInformationUpdate(device.Id, device.Name));
        }
    }
}
