using ValvoVia.Sockets;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Sockets.Serial;
using ValvoVia.Sockets.TCPDirect;
using ValvoVia.Sockets.TELNET;
using ValvoVia.Sockets.WinPTY;

using System.ComponentModel;

namespace ValvoVia.Terminal.Session
{
    //*****************************************************************************
    // Delegate Declarations
    //-----------------------------------------------------------------------------
    // Callback function to have access to main UI-thread via Dispatcher
    public delegate void DispatchMsgBoxCallback(string strMsg, string strTitle);
    // Callback function to ask the user for input (or the owner window) through the UI
    public delegate Task UserInputAsyncCallback(object objArgs);

    public enum EnumConnectionType
    {
        [Description("Unknown")] UNKNOWN = -1,
        [Description("Internet (TCP/IP)")] TcpIp = 0,
        [Description("Serial")] SerialDevice,
        [Description("Bluetooth RFCOMM")] BluetoothRfcomm,
        [Description("Windows PTY")] WinPTY
    }

    public enum EnumTcpIpProtocol
    {
        [Description("Unknown")] UNKNOWN = -1,
        [Description("SSH")] SSH = 0,
        [Description("Telnet")] TELNET,
        [Description("TCP Direct")] TCPDirect
    }
}
