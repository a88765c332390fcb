/*
 * Serial connection constants: the type's identifier and display name, and a break-signal length
 * in milliseconds.
 */
namespace ValvoVia.Sockets.Serial
{
    public static class SerialDeviceConst
    {
        // Timing-related
        public const int BreakSignalLength = 500;   // in Milliseconds

        // Connection Setting Constants
        public const string ConnectionTypeIdentName = "SerialDevice";
        public const string ConnectionTypeDisplayName = "Serial";
    }
}
