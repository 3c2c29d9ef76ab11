using InTheHand.Bluetooth;
using NetumModule;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace ScanProcess
{
    /// <summary>
    /// Holds the one GATT connection, the notify characteristic whose values are raised through
    /// ReceivedEvent, and the write characteristic used by SendCommand.
    /// </summary>
    public class BluetoothClient : IDisposable
    {
        private static BluetoothClient instance;//单例模式
        private BluetoothLEScan lescan;
        private BluetoothDevice device;
        private GattCharacteristic write;
        private GattCharacteristic notify;
        /// <summary>
        /// 单例模式创建对象
        /// </summary>
        /// <returns></returns>
        public static BluetoothClient Instance()
        {
            // Creation is not locked, so two threads reaching this at once can each build an
            // instance; the first call should come from one thread.
            if (instance == null)
            {
                instance = new BluetoothClient();
            }
            return instance;
        }
        public event EventHandler<ReceiveEventArgs<byte[]>> ReceivedEvent;
        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected => device != null && device.Gatt.IsConnected;
        public BluetoothDevice BluetoothDevice => device;
        private void Bluetooth_AdvertisementReceived(object sender, BluetoothAdvertisingEvent e)
        {
            DebugHelper.WriteLine($"Advertisement Device Id:{e.Device.Id} Name:{e.Name} Rssi:{e.Rssi}");
        }
        /// <summary>
        /// Runs on every GATT disconnect and tries one reconnect; a failed RSSI read or reconnect
        /// is swallowed and not retried.
        /// </summary>
        private async void Device_GattServerDisconnected(object sender, EventArgs e)
        {
            if (sender is BluetoothDevice mDevice)
            {
                try
                {
                    DebugHelper.WriteLine($"Reconnection Device Name:{mDevice.Name} Rssi:{await mDevice.Gatt.ReadRssi()}");
                }
                catch (Exception) { }
                try
                {
                    await mDevice.Gatt.ConnectAsync();
                }
                catch (Exception) { }
            }
        }
        private void Chars_CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            // A two-byte notification whose second byte is 0x0B is dropped and never reaches
            // ReceivedEvent.
            if (e.Value.Length == 2 && e.Value[1] == 0x0B) return;
            ReceivedEvent?.Invoke(this, new ReceiveEventArgs<byte[]>(e.Value));
        }

        /// <summary>
        /// Each byte is written in hex without zero padding, so { 0x0A, 0xFF } gives "AFF"; the
        /// output cannot be split back into bytes.
        /// </summary>
        private static string ByteArrayToString(byte[] data)
        {
            if (data == null) return "<NULL>";

            StringBuilder stringBuilder = new StringBuilder();
            foreach (byte val in data)
            {
                stringBuilder.Append(val.ToString("X"));
            }
            return stringBuilder.ToString();
        }
        /// <summary>
        /// 判断蓝牙是否可用
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetAvailabilityAsync()
        {
            return await Bluetooth.GetAvailabilityAsync();
        }
        /// <summary>
        /// 扫描蓝牙
        /// </summary>
        public async void StartScan()
        {
            // async void: a failure to start the scan is not seen by the caller, and the method
            // returns before the scan is running. A scan already running is stopped first.
            StopScan();
            lescan = await Bluetooth.RequestLEScanAsync();

            Bluetooth.AdvertisementReceived += Bluetooth_AdvertisementReceived;
        }
        /// <summary>
        /// 停止扫描蓝牙
        /// </summary>
        public void StopScan()
        {
            // Unsubscribing first means no advertisement arrives while the scan is being stopped.
            Bluetooth.AdvertisementReceived -= Bluetooth_AdvertisementReceived;
            if (lescan != null)
            {
                lescan.Stop();
            }
        }
        /// <summary>
        /// 激活设备
        /// </summary>
        /// <param name="address"></param>
        public async Task Activate(string address = "DD0D30E9A8BB")
        {
            // A device already activated is deactivated first. If no device is found, device
            // stays null, nothing is connected, and IsConnected reports false.
            await Deactivate();
            device = await BluetoothDevice.FromIdAsync(address);
            if (device != null)
            {
                DebugHelper.WriteLine("BluetoothAddress:" + device.Id);
                // The disconnect handler is attached before connecting so that a drop during
                // service discovery still triggers a reconnect.
                device.GattServerDisconnected += Device_GattServerDisconnected;
                await device.Gatt.ConnectAsync();
                DebugHelper.WriteLine($"Connection Status:{device.Gatt.IsConnected}");
                List<GattService> services = await device.Gatt.GetPrimaryServicesAsync();
                foreach (var serv in services)
                {
                    // The RSSI is read again for each service and only logged.
                    short rssi = await device.Gatt.ReadRssi();
                    DebugHelper.WriteLine($"{rssi} {serv.Uuid} Primary:{serv.IsPrimary}");
                    foreach (var chars in await serv.GetCharacteristicsAsync())
                    {
                        DebugHelper.WriteLine($"{chars.Uuid} UserDescription:{chars.UserDescription} Properties:{chars.Properties}");
                        // Only characteristics whose properties are exactly Notify qualify; one
                        // that also has Read or Write is skipped. When several qualify, all get
                        // the handler but only the last is kept in notify, so only that one is
                        // stopped later.
                        if (chars.Properties == GattCharacteristicProperties.Notify)
                        {
                            notify = chars;
                            chars.CharacteristicValueChanged += Chars_CharacteristicValueChanged;
                            await chars.StartNotificationsAsync();
                            DebugHelper.WriteLine("StartNotifications");
                        }
                        // Any characteristic with the Write flag qualifies, so the last one
                        // enumerated wins.
                        if (chars.Properties.HasFlag(GattCharacteristicProperties.Write)) write = chars;
                    }
                }
            }
        }
        /// <summary>
        /// 取消激活
        /// </summary>
        /// <returns></returns>
        public async Task Deactivate()
        {
            // The handler is detached before StopNotificationsAsync, so no value arrives during
            // teardown; a failed stop is ignored so teardown goes on.
            if (notify != null)
            {
                notify.CharacteristicValueChanged -= Chars_CharacteristicValueChanged;
                try
                {
                    await notify.StopNotificationsAsync();
                }
                catch (Exception) { }
                notify = null;
                DebugHelper.WriteLine($"StopNotifications");
            }
            if (write != null)
            {
                write = null;
            }
            if (device != null)
            {
                // The reconnect handler must be detached before Disconnect, or the deliberate
                // disconnect would trigger a reconnect.
                device.GattServerDisconnected -= Device_GattServerDisconnected;
                device.Gatt.Disconnect();
                device = null;
            }
        }
        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="cmds"></param>
        public async void SendCommand(byte[] cmds)
        {
            // With no write characteristic or no live link the command is dropped without any
            // signal; a failed write is swallowed, so the caller does not see it either.
            if (write != null && write.Service.Device.Gatt.IsConnected)
            {
                try
                {
                    await write.WriteValueWithResponseAsync(cmds);
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Only drops references; it neither disconnects nor unsubscribes, so Deactivate should be
        /// called first.
        /// </summary>
        public void Dispose()
        {
            notify = null;
            write = null;
            device = null;
            lescan = null;
        }
    }
}
