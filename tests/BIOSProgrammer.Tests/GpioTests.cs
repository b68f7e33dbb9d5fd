/*
 * Integration tests that open the GPIO interfaces for board TK0001 and check pin and port
 * behavior, the busy gate, shared closing and disconnect handling. Each test that opens interfaces
 * closes them at the end, so the shared managers' user counts drop back between tests. The
 * disconnect test rewrites ftd2xx-devices.txt to hide a channel and restores it afterwards.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Intel.GALDETRO.Data.PlatformObject;
using Intel.GALDETRO.Hardware.HardwareDeviceManager;
using Intel.GALDETRO.Services.Gpio;
using Xunit;

// The tests share the stand-in's devices file (ftd2xx-devices.txt in the output folder).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BIOSProgrammer.Tests
{
    public class GpioTests
    {
        private const string Id = "TK0001";

        private static IGpioPort OpenPort(int portNumber)
        {
            return GpioPortInterfaceControl.GetThumbKingFtdiDeviceInterface(new GpioPort(portNumber), Id);
        }

        [Fact]
        public void PortInterfaceSetsModeAndPins()
        {
            IGpioPort port = OpenPort(1);
            port.GPIOSetMode(0x0F, 0x0F);
            port.GPIOSetMode(0x01, 0x00);
            // The second call changes only bit 0, so 0x0F becomes 0x0E.
            Assert.Equal(0x0Eu, port.GPIOGetMode());
            port.GPIOSetPins(0x05);
            port.GPIOClearPins(0x01);
            Assert.Equal(0xF5u, port.GPIOGetPins());
            GpioPortInterfaceControl.CloseCloseInterface(port);
        }

        [Theory]
        [InlineData("TK9999", 0)]
        [InlineData(Id, 2)]
        public void PortOpenFailsForUnknownBoardOrPort(string id, int portNumber)
        {
            // An unknown id and a third channel of TK0001 must both fail with the same connect
            // message.
            Exception e = Assert.Throws<Exception>(() => GpioPortInterfaceControl.GetThumbKingFtdiDeviceInterface(new GpioPort(portNumber), id));
            Assert.Contains("Make sure that thumbking is connected", e.Message);
        }

        [Fact]
        public void ReadPortReturnsWrittenSamplesUntilPurged()
        {
            IGpioPort port = OpenPort(0);
            port.GPIOSetMode(0xFF, 0xFF);
            port.GPIOSetPins(0x03);
            port.GPIOClearPins(0x02);
            int count = 0;
            // Two samples were written, so count is 2 while the returned array keeps its requested
            // length of 3 with a zero tail.
            Assert.Equal(new byte[] { 0x03, 0x01, 0 }, port.ReadPort(3, ref count));
            Assert.Equal(2, count);
            port.GPIOSetPins(0x04);
            port.PurgePort();
            port.ReadPort(3, ref count);
            // After the purge, the sample from GPIOSetPins(0x04) is gone and nothing is read.
            Assert.Equal(0, count);
            GpioPortInterfaceControl.CloseCloseInterface(port);
        }

        [Fact]
        public void PinInterfaceDrivesLowAndHighPins()
        {
            IGpioPin pins = GpioPinInterfaceConrol.GetThumbKingFtdiDeviceInterface(Id);
            foreach (GpioPin pin in new[] { new GpioPin(0, PortHighLow.Low, 2), new GpioPin(1, PortHighLow.High, 6) })
            {
                pins.setPinDirection(pin, true);
                pins.SetPin(pin);
                Assert.True(pins.ReadPin(pin).CurrentState);
                pins.ClearPin(pin);
                Assert.False(pins.ReadPin(pin).CurrentState);
                pins.setPinDirection(pin, false);
                // Once switched to input, the pin reads high again.
                Assert.True(pins.ReadPin(pin).CurrentState);
            }
            GpioPinInterfaceConrol.CloseInterface(pins);
        }

        [Fact]
        public void LockedCallsWaitWhileThePortIsBusy()
        {
            IGpioPin pins = GpioPinInterfaceConrol.GetThumbKingFtdiDeviceInterface(Id);
            IGpioPort port = OpenPort(0);
            // This extra GetDevice raises the board's user count, which is why the test releases
            // it at the end.
            IHardwareDeviceManager device = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.FTDI, Id);
            FtdiPort ftdiPort = device.GetDevice().FtdiPorts[0];
            GpioPin pin = new GpioPin(0, PortHighLow.Low, 0);
            pins.Lock();
            port.Lock();
            // Each call runs on a pool task while the test holds the busy flag: it must still be
            // blocked after 300 ms and must finish once the flag is released. The last call,
            // SetBusy itself, leaves the flag held by its task.
            foreach (Action call in new Action[] { () => pins.SetPin(pin), () => port.GPIOGetPins(), ftdiPort.SetBusy })
            {
                ftdiPort.SetBusy();
                Task task = Task.Run(call);
                Assert.False(task.Wait(300));
                ftdiPort.ReleaseBusy();
                Assert.True(task.Wait(5000));
            }
            pins.Unlock();
            port.Unlock();
            // After Unlock, both interfaces finish even though the flag is still held from the
            // loop.
            Assert.True(Task.Run(() => { pins.SetPin(pin); port.GPIOSetMode(0, 0); }).Wait(5000));
            pins.Lock();
            Task locked = Task.Run(() => pins.SetPin(pin));
            Assert.False(locked.Wait(300));
            // Releasing the flag that the loop's final SetBusy left set lets the locked SetPin
            // proceed.
            ftdiPort.ReleaseBusy();
            Assert.True(locked.Wait(5000));
            GpioPinInterfaceConrol.CloseInterface(pins);
            GpioPortInterfaceControl.CloseCloseInterface(port);
            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(device, Id);
        }

        [Fact]
        public void ClosingOneInterfaceLeavesTheOtherWorking()
        {
            IGpioPin pins = GpioPinInterfaceConrol.GetThumbKingFtdiDeviceInterface(null);
            // Opening and closing a port interface on the board must leave the pin interface
            // opened above working.
            GpioPortInterfaceControl.CloseCloseInterface(OpenPort(0));
            GpioPin pin = new GpioPin(0, PortHighLow.Low, 4);
            pins.setPinDirection(pin, true);
            pins.SetPin(pin);
            Assert.True(pins.ReadPin(pin).CurrentState);
            GpioPinInterfaceConrol.CloseInterface(pins);
        }

        [Fact]
        public void UnpluggingTheBoardRaisesDownThenUp()
        {
            // Saved so the finally block can restore the original device list for later tests.
            string devices = File.ReadAllText("ftd2xx-devices.txt");
            IGpioPin pins = GpioPinInterfaceConrol.GetThumbKingFtdiDeviceInterface(Id);
            IGpioPort port = OpenPort(1);
            // The board has no third channel to open.
            Assert.Throws<Exception>(() => OpenPort(2));
            // Each count needs one signal from the pin interface and one from the port interface.
            CountdownEvent down = new CountdownEvent(2), up = new CountdownEvent(2);
            pins.ServerDownEvent += () => down.Signal();
            port.ServerDownEvent += () => down.Signal();
            pins.ServerUpEvent += () => up.Signal();
            port.ServerUpEvent += () => up.Signal();
            try
            {
                // Listing only TK0001A leaves another serial of the board missing, so the next
                // timer tick reports the board down.
                File.WriteAllText("ftd2xx-devices.txt", "TK0001A\n");
                Assert.True(down.Wait(5000));
                // While the board is down its ports are closed, so port calls throw.
                Assert.Throws<Exception>(() => port.GPIOGetPins());
            }
            finally
            {
                File.WriteAllText("ftd2xx-devices.txt", devices);
            }
            // Restoring the list lets the next tick reopen the channels and raise the up event on
            // both interfaces.
            Assert.True(up.Wait(5000));
            GpioPin pin = new GpioPin(1, PortHighLow.High, 1);
            pins.setPinDirection(pin, true);
            pins.SetPin(pin);
            Assert.True(pins.ReadPin(pin).CurrentState);
            GpioPinInterfaceConrol.CloseInterface(pins);
            GpioPortInterfaceControl.CloseCloseInterface(port);
        }
    }
}
