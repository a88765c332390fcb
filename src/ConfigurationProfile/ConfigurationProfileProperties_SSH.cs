using ValvoVia.Sockets.SSH2;
using System;
using System.Linq;

namespace ValvoVia.Terminal.Session.ConfigurationProfile
{
    /// <summary>
    /// Configuration profile properties for SSH connection
    /// </summary>
    public class IChConfigurationProfileProperties_SSH : IChNotifyPropertyChanged
    {
        /// <summary>
        /// Encapsulates a pair of string lists: the list of all methods available and the currently preferred methods.
        /// </summary>
        public class IChSSHPreference : IChNotifyPropertyChanged
        {
            private string m_strAll = string.Empty;
            /// <summary>
            /// The list of all methods available
            /// </summary>
            public string All
            {
                get => m_strAll;
            }

            private string m_strDefault = string.Empty;
            /// <summary>
            /// The list of methods preferred by default
            /// </summary>
            public string Default
            {
                get => m_strDefault;
            }

            private string m_strCurrent = string.Empty;
            /// <summary>
            /// The list of currently preferred methods
            /// </summary>
            public string Current
            {
                get => m_strCurrent;
                set => SetValue(ref m_strCurrent, value);
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="strAll">The list of all methods available</param>
            /// <param name="strDefault">The default list of methods to be used. Any unavailable method will be removed</param>
            public IChSSHPreference(string strAll, string strDefault)
            {
                m_strAll = strAll;
                m_strDefault = EnsurePrefItems(strDefault);
            }

            /// <summary>
            /// (overridden) Sets a new stored value and notifies subscribers of the change
            /// </summary>
            /// <typeparam name="T">A type of property value written</typeparam>
            /// <param name="TargetProperty">The target property wrapped with variable (use the "ref" keyword when passing)</param>
            /// <param name="NewValue">The value to store in the target property</param>
            /// <param name="strPropertyName">The name of the property changed (Optional)</param>
            /// <returns></returns>
            protected override bool SetValue<T>(ref T TargetProperty, T NewValue, [System.Runtime.CompilerServices.CallerMemberName] string? strPropertyName = null)
            {
                if ((strPropertyName != nameof(All)) && typeof(T) == typeof(string))
                {
                    if (string.IsNullOrEmpty(NewValue as string))
                    {
                        NewValue = (dynamic)m_strDefault;
                    }
                    else
                    {
                        NewValue = (dynamic)EnsurePrefItems((dynamic)NewValue);
                    }
                }
                return base.SetValue<T>(ref TargetProperty, NewValue, strPropertyName);
            }
            private string EnsurePrefItems(string strNewPref)
            {
                return string.Join(',', strNewPref.Split(',').Intersect(m_strAll.Split(',')));
            }
        }

        /// <summary>
        /// The preferred user authentication methods to be negotiated with the server
        /// </summary>
        public IChSSHPreference UserAuthMethods { get; }

        /// <summary>
        /// The preferred ciphers to be negotiated with the server
        /// </summary>
        public IChSSHPreference Ciphers { get; }

        /// <summary>
        /// The preferred MAC algorithms to be negotiated with the server
        /// </summary>
        public IChSSHPreference MACAlgorithms { get; }

        /// <summary>
        /// The preferred key exchange algorithms to be negotiated with the server
        /// </summary>
        public IChSSHPreference KeyExchangeAlgorithms { get; }

        /// <summary>
        /// The preferred host key algorithms to be negotiated with the server
        /// </summary>
        public IChSSHPreference HostKeyAlgorithms { get; }

        /// <summary>
        /// The preferred compression methods to be negotiated with the server
        /// </summary>
        public IChSSHPreference CompressionMethods { get; }


        /// <summary>
        /// Default constructor. Initialize preference lists with empty strings, which forces use of the built-in default preferences
        /// </summary>
        public IChConfigurationProfileProperties_SSH()
        {
            UserAuthMethods = new IChSSHPreference(
                IChMethodsManager<IChMethodsManager_USERAUTH, IChUserAuth>.GetAllMethodNames(),
                IChMethodsManager<IChMethodsManager_USERAUTH, IChUserAuth>.GetDefaultMethodNames()
            );
            Ciphers = new IChSSHPreference(
                IChMethodsManager<IChMethodsManager_CIPHER, IChCipher>.GetAllMethodNames(),
                IChMethodsManager<IChMethodsManager_CIPHER, IChCipher>.GetDefaultMethodNames()
            );
            MACAlgorithms = new IChSSHPreference(
                IChMethodsManager<IChMethodsManager_MAC, IChMAC>.GetAllMethodNames(),
                IChMethodsManager<IChMethodsManager_MAC, IChMAC>.GetDefaultMethodNames()
            );
            KeyExchangeAlgorithms = new IChSSHPreference(
                IChMethodsManager<IChMethodsManager_KEYEX, IChKeyEx>.GetAllMethodNames(),
                IChMethodsManager<IChMethodsManager_KEYEX, IChKeyEx>.GetDefaultMethodNames()
            );
            HostKeyAlgorithms = new IChSSHPreference(
                IChMethodsManager<IChMethodsManager_HOSTKEY, IChHostKey>.GetAllMethodNames(),
                IChMethodsManager<IChMethodsManager_HOSTKEY, IChHostKey>.GetDefaultMethodNames()
            );
            CompressionMethods = new IChSSHPreference(
                IChMethodsManager<IChMethodsManager_COMPRESSION, IChCompression>.GetAllMethodNames(),
                IChMethodsManager<IChMethodsManager_COMPRESSION, IChCompression>.GetDefaultMethodNames()
            );

            UserAuthMethods.PropertyChanged += MemberPropertyChanged;
            Ciphers.PropertyChanged += MemberPropertyChanged;
            MACAlgorithms.PropertyChanged += MemberPropertyChanged;
            KeyExchangeAlgorithms.PropertyChanged += MemberPropertyChanged;
            HostKeyAlgorithms.PropertyChanged += MemberPropertyChanged;
            CompressionMethods.PropertyChanged += MemberPropertyChanged;
        }
        private void MemberPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(sender,
                new dynamic[] { UserAuthMethods, Ciphers, MACAlgorithms, KeyExchangeAlgorithms, HostKeyAlgorithms, CompressionMethods },
                new string[] { nameof(UserAuthMethods), nameof(Ciphers), nameof(MACAlgorithms), nameof(KeyExchangeAlgorithms), nameof(HostKeyAlgorithms), nameof(CompressionMethods)},
                e.PropertyName);
        }

        /// <summary>
        /// Set SSH configuration profile parameters to the default values
        /// </summary>
        public void Reset()
        {
            UserAuthMethods.Current = string.Empty;
            Ciphers.Current = string.Empty;
            MACAlgorithms.Current = string.Empty;
            KeyExchangeAlgorithms.Current = string.Empty;
            HostKeyAlgorithms.Current = string.Empty;
            CompressionMethods.Current = string.Empty;
        }
    }
}
