/*
 * Stand-in for the WinRT contract Windows.Devices.Bluetooth.Advertisement (the Windows SDK
 * contracts package is not served here). It is a plain stand-in with only the members PelnoVia
 * Inspector uses. No radio is driven: the devices that advertise are the ble lines of the device file
 * ("ble <name>", stubs/devices.txt), read when the watcher starts. A started watcher raises Received
 * on a pool thread for each of them; with none it stops, as the real one does without a radio, with
 * RadioNotAvailable.
 */
using PelnoVia.Devices;
using System.Linq;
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

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(string name) { Advertisement = new BluetoothLEAdvertisement { LocalName = name }; }
        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error) { Error = error; }
        public BluetoothError Error { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;
        public void Start()
        {
            var names = DeviceFile.Lines("ble", 0).Select(x => x[0]).ToArray();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (names.Length == 0) Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.RadioNotAvailable));
                foreach (var name in names) Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(name));
            });
        }
        public void Stop() { }
    }
}
