/*
 * Edits serial connection settings for a connect dialog and keeps them in step with a serial URL.
 * ResetFields parses the source URL, takes the port name from its host part and the line settings
 * decoded from its port part into m_SETTINGS, then binds that object as DataContext. Once it is
 * bound, each property change calls SetRemoteUrl. GetAsRemoteUrl encodes the current fields back
 * into a URL with the serial scheme, mirroring the decoding field by field. Opening the device
 * list refreshes the available ports asynchronously.
 */
using ValvoVia;
using ValvoVia.Sockets;
using ValvoVia.Sockets.Serial;
using SerialDevice = ValvoVia.SerialDevice;
using ValvoVia.Terminal.Session.SessionToken;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Drabedex.Controls;

/// <summary>
/// ChConnectOptions_SerialPanel.xaml에 대한 상호 작용 논리
/// </summary>
public partial class ChConnectOptions_SerialPanel : ChConnectOptions_BasePanel
{
    public ChConnectOptions_SerialPanel()
    {
        InitializeComponent();
    }

    private IChSettingsEx m_SETTINGS = new();
    /// <summary>
    /// Adds to the serial token properties the value lists that the combo boxes offer; each getter
    /// asks IChSerialDevice for a fresh array on every read.
    /// </summary>
    class IChSettingsEx : IChSessionTokenProperties_SerialDevice
    {
        public uint[] BaudRateItems => IChSerialDevice.GetSelectableItems_BaudRate();
        public ushort[] DataBitsItems => IChSerialDevice.GetSelectableItems_DataBits();
        public SerialDevice.EnumSerialParity[] ParityItems => IChSerialDevice.GetSelectableItems_Parity();
        public SerialDevice.EnumSerialStopBits[] StopBitsItems => IChSerialDevice.GetSelectableItems_StopBits();
        public SerialDevice.EnumSerialHandshake[] HandshakeItems => IChSerialDevice.GetSelectableItems_Handshake();
    }

    private void SerialDeviceSettings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        SetRemoteUrl();
    }

    private async void DeviceComboBox_DropDownOpened(object? sender, EventArgs e)
    {
        RadComboBox? CTRL_ComboBox = sender as RadComboBox;
        if (CTRL_ComboBox is not null)
        {
            // The handler is detached during the awaited refresh so that a drop-down opened again
            // cannot start a second, overlapping port update; it is reattached once the refresh
            // completes.
            CTRL_ComboBox.DropDownOpened -= DeviceComboBox_DropDownOpened;
            await CommonControlHelper.UpdateSerialPortItemsAsync(
                    CTRL_ComboBox,
                    (Style)Resources["NoPortsItemContainerStyle"]);
            CTRL_ComboBox.DropDownOpened += DeviceComboBox_DropDownOpened;
        }
    }

    //--------------------------------------------------------

    public override void ResetFields(string strSourceUrl)
    {
        IChConnectUrl? CONN_URL = IChConnectUrl.Parse(strSourceUrl);
        // The handler is removed first so that the field writes below do not each call
        // SetRemoteUrl; it is reattached only after ResetRemoteUrl, when binding has been
        // restored.
        m_SETTINGS.PropertyChanged -= SerialDeviceSettings_PropertyChanged;

        DataContext = null;

        // When Parse rejects the source URL, every setting is reset instead of keeping values from
        // the previous URL.
        if (CONN_URL is null)
        {
            m_SETTINGS.Reset();
        }
        else
        {
            // The port part of the URL carries the encoded baud rate, data bits, parity, stop bits
            // and handshake; the To* helpers map the decoded values onto the SerialDevice enums
            // used by the bindings.
            IChSerialDevice.IChSettings CONN_SETTINGS = IChSerialDevice.IChSettings.Decode(CONN_URL.Port);

            m_SETTINGS.PortName = CONN_URL.Host;
            m_SETTINGS.BaudRate = (uint)CONN_SETTINGS.BaudRate;
            m_SETTINGS.DataBits = CONN_SETTINGS.DataBits;
            m_SETTINGS.Parity = IChSerialDevice.IChSettings.ToSerialParity(CONN_SETTINGS.Parity);
            m_SETTINGS.StopBits = IChSerialDevice.IChSettings.ToSerialStopBits(CONN_SETTINGS.StopBits);
            m_SETTINGS.Handshake = IChSerialDevice.IChSettings.ToSerialHandshake(CONN_SETTINGS.Handshake);
        }

        ResetRemoteUrl();

        DataContext = m_SETTINGS;
        m_SETTINGS.PropertyChanged += SerialDeviceSettings_PropertyChanged;
    }

    protected override string GetAsRemoteUrl()
    {
        string strPortSetting = IChSerialDevice.IChSettings.Encode(
                (int)m_SETTINGS.BaudRate,
                m_SETTINGS.DataBits,
                IChSerialDevice.IChSettings.ToParity(m_SETTINGS.Parity),
                IChSerialDevice.IChSettings.ToStopBits(m_SETTINGS.StopBits),
                IChSerialDevice.IChSettings.ToHandshake(m_SETTINGS.Handshake));
        // A null port name becomes an empty host, and surrounding whitespace is trimmed, e.g. "
        // COM3 " gives the host "COM3".
        IChConnectUrl connUrl = new()
        {
            Scheme = @"serial",
            Host = m_SETTINGS.PortName?.Trim() ?? string.Empty,
            Port = strPortSetting
        };
        return connUrl.Format(false, false, false, false);
    }
}
