/*
 * Recolours its text whenever either dependency property changes, because both register
 * UpdateStatus as their change callback. Caching takes priority over the agent, so with both true
 * the dot is green.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Drabedex.Controls
{
    // The login agent's state as a coloured dot: green while SSH logins are cached, blue with the OpenSSH agent, grey off.
    public class ChLoginAgentStatusControl : TextBlock
    {
        public static readonly DependencyProperty CacheSSHLoginDataProperty = DependencyProperty.Register(nameof(CacheSSHLoginData), typeof(bool),
            typeof(ChLoginAgentStatusControl), new PropertyMetadata(false, (d, e) => ((ChLoginAgentStatusControl)d).UpdateStatus()));

        public static readonly DependencyProperty IsOpenSSHAgentEnabledProperty = DependencyProperty.Register(nameof(IsOpenSSHAgentEnabled), typeof(bool),
            typeof(ChLoginAgentStatusControl), new PropertyMetadata(false, (d, e) => ((ChLoginAgentStatusControl)d).UpdateStatus()));

        public bool CacheSSHLoginData { get => (bool)GetValue(CacheSSHLoginDataProperty); set => SetValue(CacheSSHLoginDataProperty, value); }
        public bool IsOpenSSHAgentEnabled { get => (bool)GetValue(IsOpenSSHAgentEnabledProperty); set => SetValue(IsOpenSSHAgentEnabledProperty, value); }

        public ChLoginAgentStatusControl()
        {
            Text = "\u25CF";
            // Change callbacks run only when a value changes, so without this call the two false
            // defaults would leave the inherited foreground instead of grey.
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // The Brushes members are shared frozen brushes, so no new brush is made on each
            // update.
            Foreground = CacheSSHLoginData ? Brushes.LimeGreen : (IsOpenSSHAgentEnabled ? Brushes.DeepSkyBlue : Brushes.Gray);
        }
    }
}
