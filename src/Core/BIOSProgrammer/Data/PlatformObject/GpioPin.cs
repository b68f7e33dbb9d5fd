using System;

namespace Intel.GALDETRO.Data.PlatformObject
{
    /// <summary>
    ///     The channel's low byte or its high byte of pins.
    /// </summary>
    public enum PortHighLow
    {
        /// <summary>
        /// Low = 0 and High = 1 are used as indexes into FtdiPort's byte caches, so their order
        /// matters.
        /// </summary>
        Low,
        High
    }

    /// <summary>
    ///     One pin: bit GpioNumber (0-7) of one byte of a channel.
    /// </summary>
    public class GpioPin : ICloneable
    {
        #region Constructors

        public GpioPin(int portNumber, PortHighLow portHighLow, int gpioNumber)
        {
            PortNumber = portNumber;
            PortHighLow = portHighLow;
            GpioNumber = gpioNumber;
        }

        #endregion

        public int PortNumber { get; private set; }

        public PortHighLow PortHighLow { get; private set; }

        public int GpioNumber { get; private set; }

        /// <summary>
        /// Holds the state recorded by SetCurrentState, not a live reading.
        /// </summary>
        public bool CurrentState { get; private set; }

        public void SetCurrentState(bool state)
        {
            CurrentState = state;
        }

        public object Clone()
        {
            // Every field is a value, so the copy shares nothing with this pin.
            return MemberwiseClone();
        }
    }
}
