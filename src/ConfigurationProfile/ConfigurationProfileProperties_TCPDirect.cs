namespace ValvoVia.Terminal.Session.ConfigurationProfile
{
    /// <summary>
    /// Configuration profile properties for direct TCP/IP network connection
    /// </summary>
    public class IChConfigurationProfileProperties_TCPDirect : IChNotifyPropertyChanged
    {
        /// <summary>
        /// Set direct TCP/IP network configuration profile parameters to the default values
        /// </summary>
        public void Reset()
        {
        }
    }
}
