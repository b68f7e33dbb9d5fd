/*
 * Opens every D2XX channel whose serial number starts with a board id, in serial order, as the
 * FtdiPort array of one FtdiDevice. A timer then polls the device list once a second. When any of
 * those serials disappears, it closes all ports and raises ServerDownEvent. Once every serial is
 * listed again, it reopens the ports and raises ServerUpEvent. Close and the timer callback
 * serialize on the device object, and a tick that finds the timer cleared does nothing.
 */
using System;
using System.Linq;
using System.Threading;
using Intel.GALDETRO.Wrappers.FtdiWrapper;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    /// <summary>
    ///     The opened board: one FtdiPort a channel, port 0 = channel A.
    /// </summary>
    public class FtdiDevice
    {
        public FtdiDevice(FtdiPort[] ftdiPorts)
        {
            FtdiPorts = ftdiPorts;
        }

        public FtdiPort[] FtdiPorts { get; private set; }
    }

    /// <summary>
    ///     Opens the board whose channels' serial numbers start with its id, and watches
    ///     that they stay connected.
    /// </summary>
    public class FtdiDeviceManager : IHardwareDeviceManager
    {
        #region Private fields

        /// <summary>
        /// Sorted ordinally so that array index follows serial order; for example, TK0001A and
        /// TK0001B become ports 0 and 1.
        /// </summary>
        private readonly string[] serialNumbers;
        private readonly FtdiDevice device;
        private Timer timer;
        /// <summary>
        /// True between a detected disconnect and a successful reopen; it is read and written only
        /// under the device lock.
        /// </summary>
        private bool isDown;

        #endregion

        #region Constructors

        public FtdiDeviceManager(string deviceId)
        {
            DeviceId = deviceId;
            // A null id matches no serial, so the constructor throws below instead of opening any
            // board.
            serialNumbers = FTDI2XX.GetSerialNumbers().Where(s => deviceId != null && s.StartsWith(deviceId)).OrderBy(s => s, StringComparer.Ordinal).ToArray();
            if (serialNumbers.Length == 0)
            {
                throw new Exception("No ThumbKing with id '" + deviceId + "' is connected");
            }
            device = new FtdiDevice(serialNumbers.Select(s => new FtdiPort(s)).ToArray());
            // If any channel fails to open, the channels already opened are closed before the
            // exception propagates, and no timer is started.
            try
            {
                OpenPorts();
            }
            catch
            {
                ClosePorts();
                throw;
            }
            timer = new Timer(CheckConnected, null, 1000, 1000);
        }

        #endregion

        public string DeviceId { get; private set; }

        public FtdiDevice GetDevice()
        {
            return device;
        }

        public void Close()
        {
            lock (device)
            {
                timer.Dispose();
                timer = null;
                ClosePorts();
            }
        }

        private void OpenPorts()
        {
            foreach (FtdiPort port in device.FtdiPorts)
            {
                port.Open();
            }
        }

        private void ClosePorts()
        {
            foreach (FtdiPort port in device.FtdiPorts)
            {
                port.Close();
            }
        }

        private void CheckConnected(object state)
        {
            lock (device)
            {
                bool connected = !serialNumbers.Except(FTDI2XX.GetSerialNumbers()).Any();
                // A change happens only when connected equals isDown, that is when up with a
                // serial missing or when down with all serials back; a null timer means Close has
                // already run.
                if (timer == null || connected != isDown)
                {
                    return;
                }
                if (isDown)
                {
                    try
                    {
                        OpenPorts();
                    }
                    catch
                    {
                        // A failed reopen leaves isDown true, so the next tick tries again.
                        ClosePorts();
                        return;
                    }
                    isDown = false;
                    if (ServerUpEvent != null)
                    {
                        ServerUpEvent();
                    }
                }
                else
                {
                    ClosePorts();
                    isDown = true;
                    if (ServerDownEvent != null)
                    {
                        ServerDownEvent();
                    }
                }
            }
        }

        #region IServerStatusUpdate Members

        public event ServerUpDown ServerDownEvent;

        public event ServerUpDown ServerUpEvent;

        #endregion
    }
}
