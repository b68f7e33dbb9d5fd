/*
 * Thin P/Invoke wrapper over the native ftd2xx library. Each instance holds one handle and
 * forwards its methods to the matching FT_ call, returning the raw FT_STATUS for callers to check.
 * A zero handle marks the instance as closed. The static GetSerialNumbers lists attached devices
 * without opening them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Intel.GALDETRO.Wrappers.FtdiWrapper
{
    /// <summary>
    ///     One opened device of FTDI's D2XX library, that is one channel of the board.
    /// </summary>
    public class FTDI2XX
    {
        #region D2XX types

        /// <summary>
        /// The values come from declaration order starting at FT_OK = 0 and must match the codes
        /// the native functions return, so reordering or inserting members would misreport
        /// statuses.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_NOT_SUPPORTED,
            FT_OTHER_ERROR
        }

        private const UInt32 FT_OPEN_BY_SERIAL_NUMBER = 1;

        #endregion

        #region D2XX imports

        /// <summary>
        /// Bound by library name alone, so the runtime resolves the platform's ftd2xx library file
        /// at the first call.
        /// </summary>
        [DllImport("ftd2xx")]
        private static extern FT_STATUS FT_OpenEx(string serialNumber, UInt32 flags, ref IntPtr handle);

        [DllImport("ftd2xx")]
        private static extern FT_STATUS FT_Close(IntPtr handle);

        [DllImport("ftd2xx")]
        private static extern FT_STATUS FT_SetBitMode(IntPtr handle, byte mask, byte mode);

        [DllImport("ftd2xx")]
        private static extern FT_STATUS FT_GetBitMode(IntPtr handle, ref byte mode);

        [DllImport("ftd2xx")]
        private static extern FT_STATUS FT_Write(IntPtr handle, byte[] buffer, UInt32 bytesToWrite, ref UInt32 bytesWritten);

        [DllImport("ftd2xx")]
        private static extern FT_STATUS FT_Read(IntPtr handle, byte[] buffer, UInt32 bytesToRead, ref UInt32 bytesReturned);

        [DllImport("ftd2xx")]
        private static extern FT_STATUS FT_Purge(IntPtr handle, UInt32 mask);

        [DllImport("ftd2xx")]
        private static extern FT_STATUS FT_CreateDeviceInfoList(ref UInt32 numDevices);

        [DllImport("ftd2xx")]
        private static extern FT_STATUS FT_GetDeviceInfoDetail(UInt32 index, ref UInt32 flags, ref UInt32 type, ref UInt32 id,
            ref UInt32 locId, StringBuilder serialNumber, StringBuilder description, ref IntPtr handle);

        #endregion

        #region Private fields

        private static readonly object listLock = new object();
        /// <summary>
        /// Filled by FT_OpenEx through ref and reset to zero by Close.
        /// </summary>
        private IntPtr handle = IntPtr.Zero;

        #endregion

        public FT_STATUS OpenBySerialNumber(string serialNumber)
        {
            return FT_OpenEx(serialNumber, FT_OPEN_BY_SERIAL_NUMBER, ref handle);
        }

        /// <summary>
        /// A second Close, or a Close on an instance never opened, returns FT_OK without calling
        /// the library.
        /// </summary>
        public FT_STATUS Close()
        {
            if (handle == IntPtr.Zero)
            {
                return FT_STATUS.FT_OK;
            }
            FT_STATUS status = FT_Close(handle);
            handle = IntPtr.Zero;
            return status;
        }

        public FT_STATUS SetBitMode(byte mask, byte mode)
        {
            return FT_SetBitMode(handle, mask, mode);
        }

        /// <summary>
        /// FT_GetBitMode fills pinStates with the current levels of the pins.
        /// </summary>
        public FT_STATUS GetPinStates(ref byte pinStates)
        {
            return FT_GetBitMode(handle, ref pinStates);
        }

        public FT_STATUS Write(byte[] buffer, UInt32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            return FT_Write(handle, buffer, numBytesToWrite, ref numBytesWritten);
        }

        /// <summary>
        /// Forwards exactly as the other Write does; the ref parameter does not replace the array.
        /// </summary>
        public FT_STATUS Write(ref byte[] buffer, UInt32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            return FT_Write(handle, buffer, numBytesToWrite, ref numBytesWritten);
        }

        /// <summary>
        /// The native call fills the given array in place, and ref leaves the reference unchanged.
        /// </summary>
        public FT_STATUS Read(ref byte[] buffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
        {
            return FT_Read(handle, buffer, numBytesToRead, ref numBytesRead);
        }

        public FT_STATUS Purge(UInt32 purgeMask)
        {
            return FT_Purge(handle, purgeMask);
        }

        /// <summary>
        ///     The serial numbers of the connected D2XX devices.
        /// </summary>
        public static List<string> GetSerialNumbers()
        {
            // Serialized so that the list FT_CreateDeviceInfoList builds is not rebuilt by another
            // caller, such as a manager's timer tick on a pool thread, while this loop indexes it.
            lock (listLock)
            {
                List<string> serialNumbers = new List<string>();
                UInt32 count = 0, flags = 0, type = 0, id = 0, locId = 0;
                IntPtr deviceHandle = IntPtr.Zero;
                // A failed enumeration yields an empty list, which FtdiDeviceManager treats as
                // every channel missing.
                if (FT_CreateDeviceInfoList(ref count) != FT_STATUS.FT_OK)
                {
                    return serialNumbers;
                }
                for (UInt32 i = 0; i < count; i++)
                {
                    StringBuilder serialNumber = new StringBuilder(16);
                    // Entries whose detail call fails are skipped; the description buffer and the
                    // other out values are discarded.
                    if (FT_GetDeviceInfoDetail(i, ref flags, ref type, ref id, ref locId, serialNumber, new StringBuilder(64), ref deviceHandle) == FT_STATUS.FT_OK)
                    {
                        serialNumbers.Add(serialNumber.ToString());
                    }
                }
                return serialNumbers;
            }
        }
    }
}
