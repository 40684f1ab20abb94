// Stand-in for the BluetoothLE library's interfaces and event arguments, as the app calls them.
using System;
using System.Collections.Generic;

namespace BluetoothLE.Core
{
    public enum DeviceState { Disconnected, Connected }

    public interface IAdapter
    {
        event EventHandler<Events.DeviceDiscoveredEventArgs> DeviceDiscovered;
        event EventHandler<Events.DeviceConnectionEventArgs> DeviceConnected;
        event EventHandler<Events.DeviceConnectionEventArgs> DeviceFailedToConnect;
        event EventHandler<Events.DeviceConnectionEventArgs> DeviceDisconnected;
        event EventHandler AdapterEnabledChanged;
        bool IsEnabled { get; }
        bool IsScanning { get; }
        TimeSpan ConnectionTimeout { get; set; }
        IEnumerable<IDevice> DiscoveredDevices { get; }
        void StartScanningForDevices(string[] serviceUuids);
        void StopScanningForDevices();
        void ConnectToDevice(IDevice device);
    }

    public interface IDevice
    {
        event EventHandler<Events.ServiceDiscoveredEventArgs> ServiceDiscovered;
        Guid Id { get; }
        string Name { get; }
        int Rssi { get; }
        DeviceState State { get; }
        void DiscoverServices();
        void Disconnect();
    }

    public interface IService
    {
        event EventHandler<Events.CharacteristicDiscoveredEventArgs> CharacteristicDiscovered;
        void DiscoverCharacteristics();
    }

    public interface ICharacteristic
    {
        event EventHandler<Events.CharacteristicReadEventArgs> ValueUpdated;
        Guid Id { get; }
        bool CanRead { get; }
        bool CanUpdate { get; }
        void Read();
        void StartUpdates();
        void Write(byte[] value);
    }

    public class AdvertisementData
    {
        public IDictionary<string, byte[]> ServiceData { get; set; }
    }
}

namespace BluetoothLE.Core.Events
{
    public class DeviceDiscoveredEventArgs : EventArgs
    {
        public IDevice Device { get; set; }
        public AdvertisementData AdvertisementData { get; set; }
    }

    public class DeviceConnectionEventArgs : EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class ServiceDiscoveredEventArgs : EventArgs
    {
        public IService Service { get; set; }
    }

    public class CharacteristicDiscoveredEventArgs : EventArgs
    {
        public ICharacteristic Characteristic { get; set; }
    }

    public class CharacteristicReadEventArgs : EventArgs
    {
        public byte[] Value { get; set; }
    }
}
