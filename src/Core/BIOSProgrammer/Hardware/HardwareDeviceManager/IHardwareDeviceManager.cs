namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    /// <summary>
    /// Handlers take no arguments. The event's name tells down from up.
    /// </summary>
    public delegate void ServerUpDown();

    /// <summary>
    ///     Tells when a device goes away (ServerDownEvent) and comes back (ServerUpEvent).
    /// </summary>
    public interface IServerStatusUpdate
    {
        event ServerUpDown ServerDownEvent;

        event ServerUpDown ServerUpEvent;
    }

    public enum DeviceType
    {
        FTDI
    }

    /// <summary>
    /// Lets several interfaces share one opened board and its connection events.
    /// </summary>
    public interface IHardwareDeviceManager : IServerStatusUpdate
    {
        FtdiDevice GetDevice();
    }
}
