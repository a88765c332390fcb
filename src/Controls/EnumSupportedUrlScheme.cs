namespace Drabedex.Controls
{
    // The address types the remote URL box offers.
    public enum EnumSupportedUrlScheme
    {
        AddressBook,
        SSH,
        TELNET,
        TCPDirect,
        SerialDevice,
        WinPTY
    }
}
