/*
 * Factory helpers that build a ThumbKing-backed GPIO port or per-pin interface for an optional
 * device id, open it before returning it, and close a given instance only when it is not null.
 */
using Intel.GALDETRO.Data.PlatformObject;
using Intel.GALDETRO.Hardware.HardwareDeviceManager;
namespace Intel.GALDETRO.Services.Gpio
{
    public class GpioPortInterfaceControl
    {
        public static IGpioPort GetThumbKingFtdiDeviceInterface(GpioPort gpioPort, string deviceId = null)
        {
            IGpioPort gPio = new ThumbKingFtdiDevice(deviceId);
            // If Open throws, the caller gets the exception and no object, so there is nothing to
            // close.
            gPio.Open(gpioPort);
            return gPio;
        }

        public static void CloseCloseInterface(IGpioPort gpioPort)
        {
            if (gpioPort != null)
            {
                gpioPort.Close();                
            }

        }
    }

    public class GpioPinInterfaceConrol
    {
        public static IGpioPin GetThumbKingFtdiDeviceInterface(string deviceId = null)
        {
            IGpioPin gPio = new ThumbKingGpioPin(deviceId);
            gPio.Open();
            return gPio;
        }

        public static void CloseInterface(IGpioPin gpioPin)
        {
            if (gpioPin != null)
            {
                gpioPin.Close();
            }
        }
    }
}
