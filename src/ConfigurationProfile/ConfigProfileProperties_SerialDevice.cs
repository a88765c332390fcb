namespace ValvoVia.Terminal.Session.ConfigurationProfile
{
    /// <summary>
    /// Configuration profile properties for serial device
    /// </summary>
    public class IChConfigurationProfileProperties_SerialDevice : IChNotifyPropertyChanged
    {
        private int m_iBreakSignalLength = Sockets.Serial.SerialDeviceConst.BreakSignalLength;
        /// <summary>
        /// Time length in milliseconds to send a break signal on the serial port
        /// </summary>
        public int BreakSignalLength
        {
            get => m_iBreakSignalLength;
            // Negative lengths are clamped to 0, so -50 stores 0. Zero itself is accepted.
            set => SetValue(ref m_iBreakSignalLength, value < 0 ? 0 : value);
        }

        /// <summary>
        /// Set serial configuration profile parameters to the default values
        /// </summary>
        public void Reset()
        {
            BreakSignalLength = Sockets.Serial.SerialDeviceConst.BreakSignalLength;
        }
    }
}
