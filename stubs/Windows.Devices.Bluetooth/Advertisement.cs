/*
 * Stand-in for the WinRT contract Windows.Devices.Bluetooth.Advertisement (the Windows SDK
 * contracts package is not served here). It is a plain stand-in with only the members PelnoVia
 * Inspector uses. This machine has no Bluetooth radio, so a started watcher stops at once, as the
 * real one does without a radio: Stopped is raised on a pool thread with RadioNotAvailable and no
 * advertisement is ever received.
 */
using System.Threading;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError { Success = 0, RadioNotAvailable = 1 }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    using Windows.Foundation;

    public enum BluetoothLEScanningMode { Passive = 0, Active = 1 }

    public sealed class BluetoothLEAdvertisement { public string LocalName { get; set; } = ""; }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs { public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement(); }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error) { Error = error; }
        public BluetoothError Error { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received { add { } remove { } }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;
        public void Start() { ThreadPool.QueueUserWorkItem(_ => Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.RadioNotAvailable))); }
        public void Stop() { }
    }
}
