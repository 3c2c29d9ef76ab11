// Stand-in for the InTheHand.Bluetooth (Bluetooth LE) library that BluetoothClient calls, and for
// the radio and the scanners in range: no registry here serves the library and these machines have
// no Bluetooth. A device in range is a BluetoothDevice made with its id, name, RSSI and an answer
// function, added to Bluetooth.InRange by the caller.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace InTheHand.Bluetooth
{
    public static class Bluetooth
    {
        /// <summary>The devices in range, by id.</summary>
        public static readonly ConcurrentDictionary<string, BluetoothDevice> InRange = new ConcurrentDictionary<string, BluetoothDevice>();

        public static event EventHandler<BluetoothAdvertisingEvent> AdvertisementReceived;

        public static Task<bool> GetAvailabilityAsync() => Task.FromResult(true);

        public static Task<BluetoothLEScan> RequestLEScanAsync() => Task.FromResult(new BluetoothLEScan());

        internal static void Advertise()
        {
            foreach (var device in InRange.Values)
                AdvertisementReceived?.Invoke(null, new BluetoothAdvertisingEvent(device));
        }
    }

    /// <summary>An active scan: every device in range advertises about every 100 ms until Stop.</summary>
    public class BluetoothLEScan
    {
        readonly Timer timer = new Timer(_ => Bluetooth.Advertise(), null, 0, 100);

        public void Stop() => timer.Dispose();
    }

    public class BluetoothAdvertisingEvent : EventArgs
    {
        internal BluetoothAdvertisingEvent(BluetoothDevice device)
        {
            Device = device;
        }
        public BluetoothDevice Device { get; }
        public string Name => Device.Name;
        public short Rssi => Device.Rssi;
    }

    public class BluetoothDevice
    {
        internal readonly Func<byte[], byte[]> Answer;

        /// <param name="answer">bytes written by the program → bytes the device notifies back, or null for none</param>
        public BluetoothDevice(string id, string name, short rssi, Func<byte[], byte[]> answer)
        {
            Id = id;
            Name = name;
            Rssi = rssi;
            Answer = answer;
            Gatt = new RemoteGattServer(this);
        }

        public string Id { get; }
        public string Name { get; }
        internal short Rssi { get; }
        public RemoteGattServer Gatt { get; }
        public event EventHandler GattServerDisconnected;

        public static Task<BluetoothDevice> FromIdAsync(string id)
        {
            Bluetooth.InRange.TryGetValue(id, out var device);
            return Task.FromResult(device);
        }

        /// <summary>Sends bytes of the device's own, such as scan data, through the notify characteristic.</summary>
        public void Send(byte[] data) => Gatt.Notify(data);

        internal void OnDisconnected() => GattServerDisconnected?.Invoke(this, EventArgs.Empty);
    }

    public class RemoteGattServer
    {
        readonly GattService service;

        internal RemoteGattServer(BluetoothDevice device)
        {
            Device = device;
            service = new GattService(device);
        }

        public BluetoothDevice Device { get; }
        public bool IsConnected { get; private set; }

        public Task ConnectAsync()
        {
            IsConnected = true;
            return Task.CompletedTask;
        }

        /// <summary>Ends the link and raises GattServerDisconnected, as a dropped link does.</summary>
        public void Disconnect()
        {
            IsConnected = false;
            Device.OnDisconnected();
        }

        /// <summary>The signal strength of a live link; on a dropped link the read fails.</summary>
        public Task<short> ReadRssi() => IsConnected ? Task.FromResult(Device.Rssi) : Task.FromException<short>(new InvalidOperationException("Not connected"));

        public Task<List<GattService>> GetPrimaryServicesAsync() => Task.FromResult(new List<GattService> { service });

        internal void Notify(byte[] data)
        {
            if (IsConnected) service.NotifyCharacteristic.Notify(data);
        }
    }

    public class GattService
    {
        internal readonly GattCharacteristic NotifyCharacteristic;
        readonly GattCharacteristic writeCharacteristic;

        internal GattService(BluetoothDevice device)
        {
            Device = device;
            NotifyCharacteristic = new GattCharacteristic(this, GattCharacteristicProperties.Notify);
            writeCharacteristic = new GattCharacteristic(this, GattCharacteristicProperties.Write);
        }

        public BluetoothDevice Device { get; }
        public Guid Uuid { get; } = Guid.NewGuid();
        public bool IsPrimary => true;

        public Task<IReadOnlyList<GattCharacteristic>> GetCharacteristicsAsync() =>
            Task.FromResult<IReadOnlyList<GattCharacteristic>>(new[] { NotifyCharacteristic, writeCharacteristic });
    }

    [Flags]
    public enum GattCharacteristicProperties
    {
        Write = 8,
        Notify = 16
    }

    public class GattCharacteristic
    {
        bool notifying;

        internal GattCharacteristic(GattService service, GattCharacteristicProperties properties)
        {
            Service = service;
            Properties = properties;
        }

        public GattService Service { get; }
        public Guid Uuid { get; } = Guid.NewGuid();
        public string UserDescription => Properties.ToString();
        public GattCharacteristicProperties Properties { get; }
        public event EventHandler<GattCharacteristicValueChangedEventArgs> CharacteristicValueChanged;

        public Task StartNotificationsAsync()
        {
            notifying = true;
            return Task.CompletedTask;
        }

        public Task StopNotificationsAsync()
        {
            notifying = false;
            return Task.CompletedTask;
        }

        public Task WriteValueWithResponseAsync(byte[] value)
        {
            var device = Service.Device;
            if (!device.Gatt.IsConnected) throw new InvalidOperationException("Not connected");
            var reply = device.Answer(value);
            if (reply != null) device.Gatt.Notify(reply);
            return Task.CompletedTask;
        }

        internal void Notify(byte[] data)
        {
            if (notifying) CharacteristicValueChanged?.Invoke(this, new GattCharacteristicValueChangedEventArgs(data));
        }
    }

    public class GattCharacteristicValueChangedEventArgs : EventArgs
    {
        internal GattCharacteristicValueChangedEventArgs(byte[] value)
        {
            Value = value;
        }
        public byte[] Value { get; }
    }
}
