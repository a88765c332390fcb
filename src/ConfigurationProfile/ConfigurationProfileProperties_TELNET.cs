namespace ValvoVia.Terminal.Session.ConfigurationProfile
{
    /// <summary>
    /// Configuration profile properties for TELNET connection
    /// </summary>
    public class IChConfigurationProfileProperties_TELNET : IChNotifyPropertyChanged
    {
        /// <summary>
        /// Set TELNET configuration profile parameters to the default values
        /// </summary>
        public void Reset()
        {
        }
    }
}
