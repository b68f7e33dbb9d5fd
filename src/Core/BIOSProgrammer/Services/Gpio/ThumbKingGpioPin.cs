/*
 * Offers single-pin GPIO access on any port of a ThumbKing FTDI device. Open fetches the device
 * from the hardware device manager, subscribes to its server up/down notifications and caches its
 * whole FtdiPorts array. Each pin operation selects the port by the pin's PortNumber and passes
 * the pin's PortHighLow and GpioNumber, narrowed to byte, to the matching FtdiPort call. After
 * Lock, each pin operation waits for its port, marks it busy and releases it in a finally block.
 * Open must succeed before any pin method runs, since they all index the cached array.
 */
using System;
using System.Diagnostics;
using Intel.GALDETRO.Hardware.HardwareDeviceManager;
using Intel.GALDETRO.Data.PlatformObject;
using Intel.GALDETRO.Wrappers.FtdiWrapper;

namespace Intel.GALDETRO.Services.Gpio
{
    public interface IGpioPin : IServerStatusUpdate
    {
        void Open();

        void Close();

        void setPinDirection(GpioPin pin, bool state);
       
        void SetPin(GpioPin pin);

        void ClearPin(GpioPin pin);

        /// <summary>
        /// Returns the pin's Clone() carrying the level just read; the argument itself is not
        /// updated here.
        /// </summary>
        GpioPin ReadPin(GpioPin pin);

        void Lock();

        void Unlock();

    }
    public class ThumbKingGpioPin : IGpioPin
    {
        #region Private fields
        private readonly string deviceId = null;
        private IHardwareDeviceManager device = null;
        /// <summary>
        /// Cached in Open; pin methods index it with GpioPin.PortNumber, so a number outside the
        /// array throws IndexOutOfRangeException.
        /// </summary>
        private FtdiPort[] accessPorts = null;
        private bool isLocked;

        #endregion

        #region Constructors

        public ThumbKingGpioPin(string deviceId)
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

        public void Open()
        {
            try
            {
                device = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.FTDI, deviceId);
                // Handlers are attached before the ports are cached, so a server-down notice can
                // arrive while accessPorts is still null, which the handler checks for.
                device.ServerUpEvent += ftdiDevice_ServerUpEvent;
                device.ServerDownEvent += ftdiDevice_ServerDownEvent;
                accessPorts = device.GetDevice().FtdiPorts;
            }
            catch (Exception e)
            {
                // Same failure handling as ThumbKingFtdiDevice.Open: the device is handed to
                // CloseDeviceIntrerface and the message depends on whether a process with that
                // name is running.
                HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(device, deviceId);
                Process[] programs = Process.GetProcessesByName("TTK2BiosProgrammer");
                if (programs.Length == 0)
                {
                    throw new Exception("ThumbkingGpioPin.open caught exception " + e.Message + ".\nMake sure that thumbking is connected ");
                }
                throw new Exception("ThumbkingGpioPin.open Failed to detect ThumbKing device.\n open instance of BIOS programmer detected");
            }
            
        }

        /// <summary>
        /// Releases the device interface and detaches the handlers; the cached ports are not closed
        /// here, and a null device throws on unsubscription.
        /// </summary>
        public void Close()
        {
            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(device, deviceId);
            device.ServerUpEvent -= ftdiDevice_ServerUpEvent;
            device.ServerDownEvent -= ftdiDevice_ServerDownEvent;
        }

        private void ftdiDevice_ServerDownEvent()
        {
            // Closes every cached port before notifying subscribers, skipping the loop when Open
            // has not yet cached any.
            if (accessPorts != null && accessPorts.Length > 0)
            {
                for (int i = 0; i < accessPorts.Length; i++)
                {
                    accessPorts[i].Close();
                }
            }

            if (ServerDownEvent != null)
            {
                ServerDownEvent();
            }
        }

        private void ftdiDevice_ServerUpEvent()
        {
            if (ServerUpEvent != null)
            {
                ServerUpEvent();
            }
        }
        #region IGpioPin methods

        public void SetPin(GpioPin pin)
        {
            try
            {
                if (isLocked)
                {
                    accessPorts[pin.PortNumber].Wait();
                    accessPorts[pin.PortNumber].SetBusy();
                }
                // The second argument is false here and true in ClearPin; it is the only
                // difference between the two calls.
                accessPorts[pin.PortNumber].SetPin(pin.PortHighLow, false, (byte)pin.GpioNumber);
            }
            finally
            {
                if (isLocked)
                {
                    accessPorts[pin.PortNumber].ReleaseBusy();
                }
            }
        }

        public void ClearPin(GpioPin pin)
        {
            try
            {
                if (isLocked)
                {
                    accessPorts[pin.PortNumber].Wait();
                    accessPorts[pin.PortNumber].SetBusy();
                }
                accessPorts[pin.PortNumber].SetPin(pin.PortHighLow, true, (byte)pin.GpioNumber);
            }
            finally
            {
                if (isLocked)
                {
                    accessPorts[pin.PortNumber].ReleaseBusy();
                }
            }
        }


        public void setPinDirection(GpioPin pin, bool state)
        {
            try
            {
                if (isLocked)
                {
                    accessPorts[pin.PortNumber].Wait();
                    accessPorts[pin.PortNumber].SetBusy();
                }
                // state is forwarded unchanged to SetPinDirection along with the pin's PortHighLow
                // and GpioNumber.
                accessPorts[pin.PortNumber].SetPinDirection(pin.PortHighLow, state, (byte)pin.GpioNumber);
            }
            finally
            {
                if (isLocked)
                {
                    accessPorts[pin.PortNumber].ReleaseBusy();
                }
            }
        }

        public GpioPin ReadPin(GpioPin pin)
        {
            try
            {
                bool val = false;
                if (isLocked)
                {
                    accessPorts[pin.PortNumber].Wait();
                    accessPorts[pin.PortNumber].SetBusy();
                }
              
                // ReadDataBit fills val, which is then set on the Clone() of pin, not on pin
                // itself, and that clone is returned.
                accessPorts[pin.PortNumber].ReadDataBit(pin.PortHighLow, ref val, (byte)pin.GpioNumber);
                GpioPin retPin = pin.Clone() as GpioPin;
                retPin.SetCurrentState(val);
                return retPin;
            }
            finally
            {
                if (isLocked)
                {
                    accessPorts[pin.PortNumber].ReleaseBusy();
                }
            }
        }
        #endregion
        #region IServerStatusUpdate Members

        /// <summary>
        /// Raised after every cached port is closed, whenever the device manager reports the server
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
