using System.ComponentModel;

namespace ValvoVia.SerialDevice
{
    // The names (in lower case) are what the serial settings encode.
    public enum EnumSerialParity
    {
        None,
        Odd,
        Even,
        Mark,
        Space
    }

    public enum EnumSerialStopBits
    {
        One,
        OnePointFive,
        Two
    }

    public enum EnumSerialHandshake
    {
        [Description("None")] None,
        [Description("RTS/CTS")] RequestToSend,
        [Description("XON/XOFF")] XOnXOff,
        [Description("RTS/CTS + XON/XOFF")] RequestToSendXOnXOff
    }
}
