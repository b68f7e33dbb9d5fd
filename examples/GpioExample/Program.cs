/*
 * Exercises a ThumbKing board from the console. It opens a pin interface and a port interface for
 * the board id given as the first argument, and prints a line when the board goes away or comes
 * back. It drives one pin in each half of port 0, then sets the mode, pins and a read on port 1.
 * It waits for Enter so disconnect messages can still appear, and the finally block closes both
 * interfaces whether the run succeeded or threw.
 */
using System;
using Intel.GALDETRO.Data.PlatformObject;
using Intel.GALDETRO.Services.Gpio;

namespace GpioExample
{
    /// <summary>
    ///     Drives the pins of port 0 and the byte of port 1 of a ThumbKing: GpioExample [id]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument, deviceId stays null and is passed on unchanged to both interface
            // factories.
            string deviceId = args.Length > 0 ? args[0] : null;
            IGpioPin pins = null;
            IGpioPort port = null;
            try
            {
                pins = GpioPinInterfaceConrol.GetThumbKingFtdiDeviceInterface(deviceId);
                pins.ServerDownEvent += () => Console.WriteLine("pins: ThumbKing gone");
                pins.ServerUpEvent += () => Console.WriteLine("pins: ThumbKing back");
                foreach (GpioPin pin in new[] { new GpioPin(0, PortHighLow.Low, 3), new GpioPin(0, PortHighLow.High, 5) })
                {
                    string name = "port 0 " + pin.PortHighLow + " pin " + pin.GpioNumber;
                    // The pin is made an output before it is set, cleared and read back, so the
                    // printed states are levels this program drives.
                    pins.setPinDirection(pin, true);
                    pins.SetPin(pin);
                    Console.WriteLine(name + " set: " + pins.ReadPin(pin).CurrentState);
                    pins.ClearPin(pin);
                    Console.WriteLine(name + " cleared: " + pins.ReadPin(pin).CurrentState);
                }

                port = GpioPortInterfaceControl.GetThumbKingFtdiDeviceInterface(new GpioPort(1), deviceId);
                port.ServerDownEvent += () => Console.WriteLine("port: ThumbKing gone");
                port.ServerUpEvent += () => Console.WriteLine("port: ThumbKing back");
                port.GPIOSetMode(0x0F, 0x0F);
                Console.WriteLine("port 1 mode: 0x{0:X2}", port.GPIOGetMode());
                port.GPIOSetPins(0x05);
                port.GPIOClearPins(0x01);
                Console.WriteLine("port 1 pins: 0x{0:X2}", port.GPIOGetPins());
                int count = 0;
                byte[] data = port.ReadPort(16, ref count);
                // ReadPort returns a buffer of the requested size and reports in count how many
                // bytes are valid, and BitConverter prints only those; for example, count 2 with
                // bytes 0x03 and 0x01 prints 03-01.
                Console.WriteLine("port 1 read " + count + " bytes: " + BitConverter.ToString(data, 0, count));
                port.PurgePort();

                Console.WriteLine("Press Enter to close (edit the devices file to unplug the board meanwhile).");
                Console.ReadLine();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                // Reached after the return in try and after the catch alike, so either interface
                // may still be null here if opening failed.
                GpioPortInterfaceControl.CloseCloseInterface(port);
                GpioPinInterfaceConrol.CloseInterface(pins);
            }
        }
    }
}
