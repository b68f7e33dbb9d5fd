/*
 * Keeps one FtdiDeviceManager per board id and counts how many callers hold it, all under one lock
 * on the devices dictionary. GetDevice opens a manager on first use and increments the count.
 * CloseDeviceIntrerface decrements the count, and at zero it closes and forgets the manager.
 */
using System.Collections.Generic;
using System.Linq;
using Intel.GALDETRO.Wrappers.FtdiWrapper;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    /// <summary>
    ///     One device manager per board, shared and counted by the interfaces that open it.
    /// </summary>
    public static class HardwareDeviceManagerInterfaceControl
    {
        private static readonly Dictionary<string, FtdiDeviceManager> devices = new Dictionary<string, FtdiDeviceManager>();
        private static readonly Dictionary<FtdiDeviceManager, int> users = new Dictionary<FtdiDeviceManager, int>();

        public static IHardwareDeviceManager GetDevice(DeviceType deviceType, string deviceId)
        {
            lock (devices)
            {
                if (deviceId == null)
                {
                    string first = FTDI2XX.GetSerialNumbers().FirstOrDefault();
                    // A null id takes the first listed serial minus its last character, so TK0001A
                    // gives TK0001; if no serial is listed, the id stays null.
                    deviceId = first == null ? null : first.Substring(0, first.Length - 1);
                }
                FtdiDeviceManager device;
                if (deviceId == null || !devices.TryGetValue(deviceId, out device))
                {
                    // With a null id this constructor throws, so nothing is stored under a null
                    // key.
                    device = new FtdiDeviceManager(deviceId);
                    devices[deviceId] = device;
                    users[device] = 0;
                }
                users[device]++;
                return device;
            }
        }

        public static void CloseDeviceIntrerface(IHardwareDeviceManager device, string deviceId)
        {
            FtdiDeviceManager manager = device as FtdiDeviceManager;
            lock (devices)
            {
                // Unknown or already released managers are ignored; otherwise the count drops, and
                // only the last holder closes the manager.
                if (manager == null || !users.ContainsKey(manager) || --users[manager] > 0)
                {
                    return;
                }
                users.Remove(manager);
                devices.Remove(manager.DeviceId);
                manager.Close();
            }
        }
    }
}
