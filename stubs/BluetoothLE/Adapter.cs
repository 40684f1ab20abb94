// Stand-in for the phone's Bluetooth LE radio: scans, connects to and talks with the simulated A10-TX units.
// Every event comes after the call that causes it, on the synchronization context that the adapter was made on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BluetoothLE.Core;
using BluetoothLE.Core.Events;

namespace BluetoothLE.Platform
{
    public class Adapter : IAdapter
    {
        readonly SynchronizationContext context;
        Dictionary<Guid, SimulatedDevice> seen = new Dictionary<Guid, SimulatedDevice>();
        Timer scanTimer;

        public Adapter(bool enabled)
        {
            context = SynchronizationContext.Current ?? new SynchronizationContext();
            IsEnabled = enabled;
            _ = SimulatedUnit.All; // the units go on the air with the first adapter
        }

        public event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceConnectionEventArgs> DeviceConnected;
        public event EventHandler<DeviceConnectionEventArgs> DeviceFailedToConnect;
        public event EventHandler<DeviceConnectionEventArgs> DeviceDisconnected;
        /// <summary>
        /// Handlers are dropped, so this event never fires in this stub, whereas a real adapter
        /// raises it when the phone's Bluetooth is switched on or off.
        /// </summary>
        public event EventHandler AdapterEnabledChanged { add { } remove { } }

        /// <summary>
        /// Here it is fixed by the constructor argument, whereas a real adapter reports whether the
        /// radio is on at the moment it is asked.
        /// </summary>
        public bool IsEnabled { get; }
        public bool IsScanning => scanTimer != null;
        public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(10);

        public IEnumerable<IDevice> DiscoveredDevices
        {
            get
            {
                var scan = seen;
                lock (scan)
                    return scan.Values.ToList();
            }
        }

        internal void Raise(Action action) => context.Post(_ => action(), null);

        public void StartScanningForDevices(string[] serviceUuids)
        {
            StopScanningForDevices();
            var scan = seen = new Dictionary<Guid, SimulatedDevice>();
            Console.WriteLine("[ble] scanning");
            if (serviceUuids.Contains(SimulatedUnit.ServiceUuid))
                scanTimer = new Timer(_ => Advertise(scan), null, 0, 1000);
        }

        public void StopScanningForDevices()
        {
            scanTimer?.Dispose();
            scanTimer = null;
        }

        // One round of advertisements; none of them reaches the app once another scan has begun.
        void Advertise(Dictionary<Guid, SimulatedDevice> scan)
        {
            foreach (var unit in SimulatedUnit.All.Where(u => u.OnAir))
            {
                SimulatedDevice device;
                lock (scan)
                    if (!scan.TryGetValue(unit.Id, out device))
                    {
                        scan[unit.Id] = device = new SimulatedDevice(this, unit);
                        Console.WriteLine("[ble] found " + unit.Name);
                    }
                var data = new AdvertisementData { ServiceData = new Dictionary<string, byte[]> { ["0000180a-0000-1000-8000-00805f9b34fb"] = unit.Advertisement() } };
                Raise(() =>
                {
                    if (scan == seen)
                        DeviceDiscovered?.Invoke(this, new DeviceDiscoveredEventArgs { Device = device, AdvertisementData = data });
                });
            }
        }

        public void ConnectToDevice(IDevice device)
        {
            var simulated = (SimulatedDevice)device;
            if (simulated.Unit.AcceptsConnection && simulated.Unit.OnAir)
            {
                simulated.State = DeviceState.Connected;
                simulated.Unit.Connection = simulated;
                Console.WriteLine("[ble] connected to " + device.Name);
                Raise(() => DeviceConnected?.Invoke(this, new DeviceConnectionEventArgs { Device = device }));
            }
            else
                Task.Delay(ConnectionTimeout).ContinueWith(_ =>
                {
                    Console.WriteLine("[ble] failed to connect to " + device.Name);
                    Raise(() => DeviceFailedToConnect?.Invoke(this, new DeviceConnectionEventArgs { Device = device }));
                });
        }

        internal void OnDisconnected(SimulatedDevice device)
        {
            Console.WriteLine("[ble] disconnected from " + device.Name);
            Raise(() => DeviceDisconnected?.Invoke(this, new DeviceConnectionEventArgs { Device = device }));
        }
    }

    class SimulatedDevice : IDevice
    {
        readonly Adapter adapter;
        internal readonly SimulatedUnit Unit;
        Timer ltcTimer;

        public SimulatedDevice(Adapter adapter, SimulatedUnit unit)
        {
            this.adapter = adapter;
            Unit = unit;
        }

        public event EventHandler<ServiceDiscoveredEventArgs> ServiceDiscovered;
        public Guid Id => Unit.Id;
        public string Name => Unit.Name;
        public int Rssi => Unit.Rssi;
        public DeviceState State { get; set; }

        public void DiscoverServices()
        {
            var service = new SimulatedService(this);
            adapter.Raise(() => ServiceDiscovered?.Invoke(this, new ServiceDiscoveredEventArgs { Service = service }));
        }

        public void Disconnect()
        {
            if (State != DeviceState.Connected)
                return;
            State = DeviceState.Disconnected;
            if (Unit.Connection == this)
                Unit.Connection = null;
            ltcTimer?.Dispose();
            adapter.OnDisconnected(this);
        }

        internal void Notify(SimulatedCharacteristic characteristic, byte[] value)
        {
            if (State == DeviceState.Connected)
                adapter.Raise(() => characteristic.OnValueUpdated(value));
        }

        internal void StartLtc(SimulatedCharacteristic characteristic)
        {
            ltcTimer = new Timer(_ => Notify(characteristic, Unit.Value(SimulatedUnit.LtcUuid)), null, 1000, 1000);
        }

        class SimulatedService : IService
        {
            readonly SimulatedDevice device;

            public SimulatedService(SimulatedDevice device)
            {
                this.device = device;
            }

            public event EventHandler<CharacteristicDiscoveredEventArgs> CharacteristicDiscovered;

            public void DiscoverCharacteristics()
            {
                foreach (var uuid in SimulatedUnit.CharacteristicUuids)
                {
                    var characteristic = new SimulatedCharacteristic(device, uuid);
                    device.adapter.Raise(() => CharacteristicDiscovered?.Invoke(this, new CharacteristicDiscoveredEventArgs { Characteristic = characteristic }));
                }
            }
        }
    }

    class SimulatedCharacteristic : ICharacteristic
    {
        readonly SimulatedDevice device;
        readonly string uuid;
        bool notifying;

        public SimulatedCharacteristic(SimulatedDevice device, string uuid)
        {
            this.device = device;
            this.uuid = uuid;
        }

        public event EventHandler<CharacteristicReadEventArgs> ValueUpdated;
        public Guid Id => Guid.Parse(uuid);
        public bool CanRead => uuid != SimulatedUnit.UserGroupUuid;
        public bool CanUpdate => true;

        internal void OnValueUpdated(byte[] value) => ValueUpdated?.Invoke(this, new CharacteristicReadEventArgs { Value = value });

        public void Read() => device.Notify(this, device.Unit.Value(uuid));

        public void StartUpdates()
        {
            notifying = true;
            if (uuid == SimulatedUnit.LtcUuid)
                device.StartLtc(this);
        }

        public void Write(byte[] value)
        {
            Console.WriteLine("[ble] " + device.Name + " write " + uuid.Substring(0, 8) + ": " + BitConverter.ToString(value));
            foreach (var reply in device.Unit.Write(uuid, value))
                if (notifying)
                    device.Notify(this, reply);
        }
    }
}
