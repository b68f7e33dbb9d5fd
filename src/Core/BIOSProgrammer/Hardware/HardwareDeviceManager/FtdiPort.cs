/*
 * Wraps one D2XX channel in MPSSE mode and keeps a cached value byte and direction byte for each
 * half of it. Every pin change writes the whole cached byte of its half to the chip, while reads
 * query the chip directly. The busy flag is a monitor-based gate: SetBusy claims it, Wait only
 * blocks until it is free, and ReleaseBusy wakes every waiter.
 */
using System;
using System.Threading;
using Intel.GALDETRO.Data.PlatformObject;
using Intel.GALDETRO.Wrappers.FtdiWrapper;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    /// <summary>
    ///     One channel of the board, driven in MPSSE mode, with a busy lock shared by its users.
    /// </summary>
    public class FtdiPort
    {
        #region Private fields

        private readonly string serialNumber;
        private readonly object busyLock = new object();
        /// <summary>
        /// Both arrays are indexed by (int)PortHighLow, 0 for Low and 1 for High.
        /// </summary>
        private readonly byte[] values = new byte[2];
        private readonly byte[] directions = new byte[2];
        private bool isBusy;

        #endregion

        #region Constructors

        public FtdiPort(string serialNumber)
        {
            this.serialNumber = serialNumber;
            DeviceHandler = new FTDI2XX();
        }

        #endregion

        public FTDI2XX DeviceHandler { get; private set; }

        public void Open()
        {
            // Cleared on every Open, so after a reconnect the first pin change writes from
            // all-zero bytes instead of the state held before the disconnect.
            Array.Clear(values, 0, 2);
            Array.Clear(directions, 0, 2);
            Check(DeviceHandler.OpenBySerialNumber(serialNumber));
            Check(DeviceHandler.SetBitMode(0x00, 0x00));
            // Resets the bit mode and then selects mode 2, MPSSE in D2XX, with a zero mask.
            Check(DeviceHandler.SetBitMode(0x00, 0x02));
        }

        public void Close()
        {
            DeviceHandler.Close();
        }

        #region Busy lock

        public void Wait()
        {
            lock (busyLock)
            {
                while (isBusy)
                {
                    Monitor.Wait(busyLock);
                }
            }
        }

        public void SetBusy()
        {
            lock (busyLock)
            {
                // The loop rechecks after each wake-up because PulseAll wakes every waiter, and
                // another SetBusy may have claimed the flag first.
                while (isBusy)
                {
                    Monitor.Wait(busyLock);
                }
                isBusy = true;
            }
        }

        public void ReleaseBusy()
        {
            lock (busyLock)
            {
                isBusy = false;
                Monitor.PulseAll(busyLock);
            }
        }

        #endregion

        #region Pins

        public void SetPin(PortHighLow highLow, bool clear, byte bit)
        {
            SetBit(values, highLow, !clear, bit);
        }

        public void SetPinDirection(PortHighLow highLow, bool output, byte bit)
        {
            SetBit(directions, highLow, output, bit);
        }

        public void ReadDataBit(PortHighLow highLow, ref bool value, byte bit)
        {
            UInt32 count = 0;
            byte[] buffer = new byte[] { (byte)(highLow == PortHighLow.Low ? 0x81 : 0x83), 0x87 };
            Check(DeviceHandler.Write(buffer, 2, ref count));
            // Reads the one byte the chip answers with and tests the requested bit; for example,
            // 0x44 with bit 6 gives true.
            Check(DeviceHandler.Read(ref buffer, 1, ref count));
            value = (buffer[0] & (1 << bit)) != 0;
        }

        private void SetBit(byte[] bytes, PortHighLow highLow, bool set, byte bit)
        {
            int i = (int)highLow;
            // Example: in the Low half with cached 0x05, clearing bit 0 gives 0x04, which is then
            // written together with that half's direction byte.
            bytes[i] = (byte)(set ? bytes[i] | (1 << bit) : bytes[i] & ~(1 << bit));
            UInt32 written = 0;
            byte[] command = new byte[] { (byte)(i == 0 ? 0x80 : 0x82), values[i], directions[i] };
            Check(DeviceHandler.Write(command, 3, ref written));
        }

        private static void Check(FTDI2XX.FT_STATUS status)
        {
            if (status != FTDI2XX.FT_STATUS.FT_OK)
            {
                throw new Exception("FTDI error! Status: " + status);
            }
        }

        #endregion
    }
}
