/*
 * Drives one FTDI port of a ThumbKing device as an 8-bit GPIO bus. Open resolves the FTDI device
 * through the hardware device manager, picks the port by GpioPort.PortNumber and forwards the
 * manager's server up/down notifications to this object's own events. Direction and output writes
 * are read-modify-write operations on cached bytes, so the mask arguments change only the selected
 * bits. After Lock, each method that talks to the port waits for it, marks it busy and releases it
 * in a finally block. Members that touch the port need a successful Open first, because they
 * dereference the device or port it sets.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Intel.GALDETRO.Hardware.HardwareDeviceManager;
using Intel.GALDETRO.Data.PlatformObject;
using Intel.GALDETRO.Wrappers.FtdiWrapper;

namespace Intel.GALDETRO.Services.Gpio
{
    /// <summary>
    ///     Interface to allow GPIO port handling.
    /// </summary>
    public interface IGpioPort : IServerStatusUpdate
    {
        void Open(GpioPort gpioPort);

        void Close();

        void GPIOSetMode(UInt32 bitMask, UInt32 pinMode);

        UInt32 GPIOGetMode();

        void GPIOSetPins(UInt32 outPins);

        void GPIOClearPins(UInt32 clearPins);

        UInt32 GPIOGetPins();

        /// <summary>
        /// Returns a buffer of length len, of which only the first numReadBytes entries hold data.
        /// </summary>
        byte[] ReadPort(int len, ref int numReadBytes);

        void PurgePort();

        /// <summary>
        /// Lock and Unlock only toggle whether later port operations claim the port's busy flag
        /// around their hardware access.
        /// </summary>
        void Lock();

        void Unlock();
    }

    public class ThumbKingFtdiDevice : IGpioPort, IDisposable
    {
        #region Private fields

        private IHardwareDeviceManager device = null;
        /// <summary>
        /// Resolved once in Open; GPIOSetMode and the server-down handler use it, while the other
        /// operations look the port up again from the device on each call.
        /// </summary>
        private FtdiPort accessPort = null;
        private GpioPort gpioPort = null;
        private readonly string deviceId = null;
        /// <summary>
        /// Cache of the last direction byte written by GPIOSetMode; it starts at 0 and is never
        /// read back from the hardware.
        /// </summary>
        private byte GPIO_direction;
        /// <summary>
        /// Cache of the pin levels, updated by successful writes and by GPIOGetPins; it starts at
        /// 0, so a GPIOSetPins before any read or write drives every unselected pin low.
        /// </summary>
        private byte GPIO_state;
        /// <summary>
        /// Checked by each method that talks to the port to decide whether to wait for and claim it
        /// first.
        /// </summary>
        private bool isLocked;

        #endregion

        #region Constructors

        public ThumbKingFtdiDevice(string deviceId)
        {
            this.deviceId = deviceId;
        }

        #endregion

        public void Lock()
        {
            isLocked = true;
        }

        public void Unlock()
        {
            isLocked = false;
        }

        /// <summary>
        /// gpioPort is stored only after the port lookup and both event subscriptions succeed, so a
        /// failed Open leaves it unset.
        /// </summary>
        public void Open(GpioPort gpioPort)
        {
            try
            {
                device = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.FTDI, deviceId);
                accessPort = device.GetDevice().FtdiPorts[gpioPort.PortNumber];
                device.ServerUpEvent += ftdiDevice_ServerUpEvent;
                device.ServerDownEvent += ftdiDevice_ServerDownEvent;
                this.gpioPort = gpioPort;
            }
            catch (Exception e)
            {
                // On any failure the device (null if GetDevice itself threw) is handed to
                // CloseDeviceIntrerface, then the message depends on whether a process with the
                // fixed name below is running; the original exception is not attached as
                // InnerException.
                HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(device, deviceId);
                Process[] programs = Process.GetProcessesByName("TTK2BiosProgrammer");
                // With no such process the original message is kept in the text; otherwise a fixed
                // message points to the running instance.
                if (programs.Length == 0)
                {
                    throw new Exception("ThumbKingFtdiDevice.Open caught exception " + e.Message + "\nMake sure that thumbking is connected ");
                }
                throw new Exception("ThumbKingFtdiDevice.Open Failed to detect ThumbKing device.\n open instance of BIOS programmer detected");
            }
        }

        /// <summary>
        /// Needs device set by Open: with device null the unsubscription after
        /// CloseDeviceIntrerface throws a NullReferenceException.
        /// </summary>
        public void Close()
        {
            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(device, deviceId);
            device.ServerUpEvent -= ftdiDevice_ServerUpEvent;
            device.ServerDownEvent -= ftdiDevice_ServerDownEvent;
            Dispose();
        }

        /// <summary>
        /// Closes the cached port when the manager reports the server down, before passing the
        /// notification on to this object's subscribers.
        /// </summary>
        private void ftdiDevice_ServerDownEvent()
        {
            accessPort.Close();
            if (ServerDownEvent != null)
            {
                ServerDownEvent();
            }
        }

        /// <summary>
        /// Only forwards the notification; the port is not reopened here.
        /// </summary>
        private void ftdiDevice_ServerUpEvent()
        {
            if (ServerUpEvent != null)
            {
                ServerUpEvent();
            }


        }

        #region IGpioPort methods

        public void GPIOSetMode(UInt32 bitMask, UInt32 pinMode)
        {
            try
            {
                // A pinMode with any bit above the low byte is ignored without error: nothing is
                // written and the cache stays as it was.
                if ((pinMode & 0xffffff00) == 0)
                {
                    if (isLocked)
                    {
                        accessPort.Wait();
                        accessPort.SetBusy();
                    }
                    GPIOGetMode();
                    // Bits set in bitMask take their value from pinMode and all other bits keep
                    // the cached direction; e.g. cached 0x0F, bitMask 0x30, pinMode 0x10 gives
                    // (0x0F & ~0x30) | (0x30 & 0x10) = 0x1F.
                    byte direction = (byte)(bitMask & 0xff);
                    direction = (byte)((GPIO_direction & ~direction) | (direction & (byte)pinMode));
                    // The merged byte goes out as the bit mask with mode 0x01; the cache is
                    // updated only after SetBitMode returns, so an exception leaves the old value.
                    accessPort.DeviceHandler.SetBitMode(direction, 0x01);
                    GPIO_direction = direction;
                }
            }
            finally
            {
                if (isLocked)
                {
                    accessPort.ReleaseBusy();
                }
            }
        }

        /// <summary>
        /// Returns the cached byte from the last GPIOSetMode, zero-extended, without querying the
        /// device.
        /// </summary>
        public UInt32 GPIOGetMode()
        {
            return GPIO_direction;
        }

        public void GPIOSetPins(UInt32 outPins)
        {
            FtdiPort portToLok = null;
            try
            {
                FTDI2XX.FT_STATUS status = FTDI2XX.FT_STATUS.FT_OTHER_ERROR;
                // Values with any bit above 0xFF are skipped silently, as in GPIOSetMode.
                if ((outPins & 0xffffff00) == 0)
                {
                    if (isLocked)
                    {
                        // portToLok is set only when this call claimed the port, so the finally
                        // block releases exactly that claim even if Unlock runs meanwhile.
                        portToLok = device.GetDevice().FtdiPorts[gpioPort.PortNumber];
                        portToLok.Wait();
                        portToLok.SetBusy();
                    }

                    byte value = (byte)(outPins & 0xff);
                    // OR-ing with the cached levels raises the requested pins and keeps the rest;
                    // e.g. cached 0x05 with outPins 0x02 writes 0x07.
                    value = (byte)(GPIO_state | value);
                    UInt32 writeBytes = 0;
                    status = device.GetDevice().FtdiPorts[gpioPort.PortNumber].DeviceHandler.Write(new byte[] { value }, 1, ref writeBytes);
                    // The cache follows the device only on FT_OK; any other status leaves it
                    // unchanged and throws.
                    if (status == FTDI2XX.FT_STATUS.FT_OK)
                    {
                        GPIO_state = value;
                    }
                    else
                    {
                        throw new Exception("FTDI error! Status: " + status);
                    }
                }
            }
            finally
            {
                if (portToLok != null)
                {
                    portToLok.ReleaseBusy();
                }

            }
        }

        public void GPIOClearPins(UInt32 clearPins)
        {
            FtdiPort portToLok = null;
            try
            {
                FTDI2XX.FT_STATUS status = FTDI2XX.FT_STATUS.FT_OTHER_ERROR;
                if ((clearPins & 0xffffff00) == 0)
                {
                    if (isLocked)
                    {
                        portToLok = device.GetDevice().FtdiPorts[gpioPort.PortNumber];
                        portToLok.Wait();
                        portToLok.SetBusy();
                    }

                    byte value = (byte)(clearPins & 0xff);
                    // AND-ing with the complement lowers only the requested pins; e.g. cached 0x07
                    // with clearPins 0x04 writes 0x03.
                    value = (byte)(GPIO_state & ~value);
                    UInt32 writeBytes = 0;
                    byte[] buffer = new byte[] { value };
                    status = device.GetDevice().FtdiPorts[gpioPort.PortNumber].DeviceHandler.Write(ref buffer, 1, ref writeBytes);
                    if (status == FTDI2XX.FT_STATUS.FT_OK)
                    {
                        GPIO_state = value;
                    }
                    else
                    {
                        throw new Exception("FTDI error! Status: " + status);
                    }
                }
            }
            finally
            {
                if (portToLok != null)
                {
                    portToLok.ReleaseBusy();
                }

            }
           
        }

        public UInt32 GPIOGetPins()
        {
            FtdiPort portToLok = null;
            try
            {
                if (isLocked)
                {
                    portToLok = device.GetDevice().FtdiPorts[gpioPort.PortNumber];
                    portToLok.Wait();
                    portToLok.SetBusy();
                }

                FTDI2XX.FT_STATUS status = FTDI2XX.FT_STATUS.FT_OTHER_ERROR;
                byte pinState = 0;
                // Overwrites the cache with the real levels, so a following GPIOSetPins or
                // GPIOClearPins merges with what the pins read rather than with the last written
                // byte.
                status = device.GetDevice().FtdiPorts[gpioPort.PortNumber].DeviceHandler.GetPinStates(ref pinState);
                if (status == FTDI2XX.FT_STATUS.FT_OK)
                {
                    GPIO_state = pinState;
                }
                else
                {
                    // On failure the cache is reset to 0 before throwing, so later set and clear
                    // calls treat every pin as low.
                    GPIO_state = 0;
                    throw new Exception("FTDI error! Status: " + status);
                }
                return GPIO_state;

            }
            finally
            {
                if (portToLok != null)
                {
                    portToLok.ReleaseBusy();
                }

            }
           
        }
        
        public byte[] ReadPort(int len, ref int numReadBytes)
        {
            FtdiPort portToLok = null;
            try
            {
                FTDI2XX.FT_STATUS status;
                UInt32 read = 0;
                // A negative len throws OverflowException here, before the port is claimed.
                byte[] rxBuffer = new byte[len];
                if (isLocked)
                {
                    portToLok = device.GetDevice().FtdiPorts[gpioPort.PortNumber];
                    portToLok.Wait();
                    portToLok.SetBusy();
                }

                status = device.GetDevice().FtdiPorts[gpioPort.PortNumber].DeviceHandler.Read(ref rxBuffer, (UInt32)len, ref read);
                if (status != FTDI2XX.FT_STATUS.FT_OK)
                {
                    throw new Exception("Cannot read from FTDI port C 'ThumbKingFtdiDevice::ReadPort(..)");
                }
                // numReadBytes is written only on success and may be smaller than len, so callers
                // must use it instead of the array length.
                numReadBytes = (int)read;
                return rxBuffer;
            }
            finally
            {
                if (portToLok != null)
                {
                    portToLok.ReleaseBusy();
                }
            }

        }

        /// <summary>
        /// Purges the port through its handler with flag 1u, claiming the port first when locked.
        /// </summary>
        public void PurgePort()
        {
            FtdiPort portToLok = null;
            try
            {
                if (isLocked)
                {
                    portToLok = device.GetDevice().FtdiPorts[gpioPort.PortNumber];
                    portToLok.Wait();
                    portToLok.SetBusy();
                }

                device.GetDevice().FtdiPorts[gpioPort.PortNumber].DeviceHandler.Purge(1u);
              
            }
            finally
            {
                if (portToLok != null)
                {
                    portToLok.ReleaseBusy();
                }
            }
        }
         

        #endregion

        #region IDisposable

        /// <summary>
        /// Empty; Close calls it last, after the device interface is released and the handlers are
        /// detached.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        #region IServerStatusUpdate Members

        /// <summary>
        /// Raised after the cached port is closed, whenever the device manager reports the server
        /// down.
        /// </summary>
        public event ServerUpDown ServerDownEvent;


        /// <summary>
        /// Raised whenever the device manager reports the server up.
        /// </summary>
        public event ServerUpDown ServerUpEvent;

        #endregion
    }
}
