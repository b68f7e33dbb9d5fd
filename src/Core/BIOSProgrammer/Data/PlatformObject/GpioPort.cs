namespace Intel.GALDETRO.Data.PlatformObject
{
    /// <summary>
    ///     One channel of the board: 0 = A, 1 = B, ...
    /// </summary>
    public class GpioPort
    {
        /// <summary>
        /// portNumber indexes the board's FtdiPorts array, so 1 is channel B.
        /// </summary>
        public GpioPort(int portNumber)
        {
            PortNumber = portNumber;
        }

        public int PortNumber { get; private set; }
    }
}
