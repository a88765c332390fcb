using ValvoVia.SerialDevice;
using System;
using System.Linq;
using System.Text;

namespace ValvoVia.Terminal.Session.SessionToken
{
    /// <summary>
    /// Session token parameters for serial device connection
    /// </summary>
    public class IChSessionTokenProperties_SerialDevice : IChNotifyPropertyChanged
    {
        private const string _CONST_strEncId_Handshake_None = "none";
        private const string _CONST_strEncId_Handshake_RequestToSend = "rtscts";
        private const string _CONST_strEncId_Handshake_XOnXOff = "xonxoff";
        private const string _CONST_strEncId_Handshake_RequestToSendXOnXOff = "rtscts+xonxoff";

        private string m_strPortName = string.Empty;
        /// <summary>
        /// Name of serial device COM port
        /// </summary>
        public string PortName
        {
            get => m_strPortName;
            set => SetValue(ref m_strPortName, value);
        }

        private uint m_uBaudRate = 9600;
        /// <summary>
        /// Serial line speed in BPS (bits per seconds)
        /// </summary>
        public uint BaudRate
        {
            get => m_uBaudRate;
            set => SetValue(ref m_uBaudRate, value);
        }

        private ushort m_uDataBits = 8;
        /// <summary>
        /// Data bits in each character (5 ~ 8)
        /// </summary>
        public ushort DataBits
        {
            get => m_uDataBits;
            set => SetValue(ref m_uDataBits, value);
        }

        private EnumSerialParity m_enParity;
        /// <summary>
        /// Parity checking mode
        /// </summary>
        public EnumSerialParity Parity
        {
            get => m_enParity;
            set => SetValue(ref m_enParity, value);
        }

        private EnumSerialStopBits m_enStopBits;
        /// <summary>
        /// Number of stop bits in each character
        /// </summary>
        public EnumSerialStopBits StopBits
        {
            get => m_enStopBits;
            set => SetValue(ref m_enStopBits, value);
        }

        private EnumSerialHandshake m_enHandshak;
        /// <summary>
        /// Handshake mode (either hardware-level or software-level handshake)
        /// </summary>
        public EnumSerialHandshake Handshake
        {
            get => m_enHandshak;
            set => SetValue(ref m_enHandshak, value);
        }

        /// <summary>
        /// Set serial device connection parameters to the default values
        /// </summary>
        public void Reset()
        {
            PortName = string.Empty;
            BaudRate = 9600;
            DataBits = 8;
            Parity = EnumSerialParity.None;
            StopBits = EnumSerialStopBits.One;
            Handshake = EnumSerialHandshake.None;
        }

        /// <summary>
        /// Convert parameters into a comma-separated settings string
        /// </summary>
        /// <returns>Comma-separated string containing serial device connection parameters</returns>
        public string EncodeSettings()
        {
            StringBuilder sb = new StringBuilder($"{ToEncId(StopBits)}");
            if (Handshake != EnumSerialHandshake.None)
            {
                sb.Append($",{ToEncId(Handshake)}");
            }
            return $"{BaudRate},{DataBits},{ToEncId(Parity)},{sb}";    // e.g. 115200,8,none,1.5,xonxoff
        }

        /// <summary>
        /// Parse a comma-separated settings string into parameters
        /// </summary>
        /// <param name="strPortName">Serial device port name</param>
        /// <param name="strEncodedSettings">Comma-separated settings string</param>
        public void DecodeSettings(string strPortName, string strEncodedSettings)
        {
            Reset();

            PortName = strPortName ?? string.Empty;
            if (string.IsNullOrEmpty(strEncodedSettings))
            {
                return;
            }

            int iValue;
            string[] items = strEncodedSettings.Split(',');
            if (items.Length > 0)
            {
                iValue = StringToValueHelper.ToInt(items[0], 0);
                if (iValue > 0)
                {
                    BaudRate = (uint)iValue;
                }
            }
            if (items.Length > 1)
            {
                iValue = StringToValueHelper.ToInt(items[1], 0);
                if (iValue > 0)
                {
                    DataBits = (ushort)iValue;
                }
            }
            if (items.Length > 2)
            {
                Parity = FromEncId_Parity(items[2]);
            }
            if (items.Length > 3)
            {
                StopBits = FromEncId_StopBits(items[3]);
            }
            if (items.Length > 4)
            {
                Handshake = FromEncId_Handshake(items[4]);
            }
        }

        private static string ToEncId(EnumSerialParity enSerialParity)
        {
            return enSerialParity.ToString().ToLowerInvariant();
        }
        private static EnumSerialParity FromEncId_Parity(string strEncId)
        {
            return SharedUtil.GetEnumFromName(strEncId, EnumSerialParity.None, true);
        }

        /// <summary>
        /// Convert EnumSerialParity enum to the display string
        /// </summary>
        /// <param name="enSerialParity">The target enum object</param>
        /// <returns>Display string</returns>
        public static string ToDisplayName(EnumSerialParity enSerialParity)
        {
            return enSerialParity.ToString();
        }

        /// <summary>
        /// Convert the display string to EnumSerialParity enum
        /// </summary>
        /// <param name="strSerialParity">The display string</param>
        /// <returns>EnumSerialParity enum</returns>
        public static EnumSerialParity FromDisplayName_Parity(string strSerialParity)
        {
            return FromEncId_Parity(strSerialParity);
        }

        private static string ToEncId(EnumSerialStopBits enSerialStopBits)
        {
            switch (enSerialStopBits)
            {
                case EnumSerialStopBits.OnePointFive:
                    return "1.5";
                case EnumSerialStopBits.Two:
                    return "2";
                case EnumSerialStopBits.One:
                default:
                    return "1";
            }
        }
        private static EnumSerialStopBits FromEncId_StopBits(string strEncId)
        {
            switch (strEncId)
            {
                case "1.5":
                    return EnumSerialStopBits.OnePointFive;
                case "2":
                    return EnumSerialStopBits.Two;
                default:
                    return EnumSerialStopBits.One;
            }
        }

        /// <summary>
        /// Convert EnumSerialStopBits enum to the display string
        /// </summary>
        /// <param name="enSerialStopBits">The target enum object</param>
        /// <returns>Display string</returns>
        public static string ToDisplayName(EnumSerialStopBits enSerialStopBits)
        {
            return ToEncId(enSerialStopBits);
        }

        /// <summary>
        /// Convert the display string to EnumSerialStopBits enum
        /// </summary>
        /// <param name="strSerialStopBits">The display string</param>
        /// <returns>EnumSerialStopBits enum</returns>
        public static EnumSerialStopBits FromDisplayName_StopBits(string strSerialStopBits)
        {
            return FromEncId_StopBits(strSerialStopBits);
        }

        private static string ToEncId(EnumSerialHandshake enHandshake)
        {
            switch (enHandshake)
            {
                case EnumSerialHandshake.RequestToSend:
                    return _CONST_strEncId_Handshake_RequestToSend;
                case EnumSerialHandshake.XOnXOff:
                    return _CONST_strEncId_Handshake_XOnXOff;
                case EnumSerialHandshake.RequestToSendXOnXOff:
                    return _CONST_strEncId_Handshake_RequestToSendXOnXOff;
                case EnumSerialHandshake.None:
                default:
                    return _CONST_strEncId_Handshake_None;
            }
        }
        private static EnumSerialHandshake FromEncId_Handshake(string strEncId)
        {
            switch (strEncId)
            {
                case _CONST_strEncId_Handshake_RequestToSend:
                    return EnumSerialHandshake.RequestToSend;
                case _CONST_strEncId_Handshake_XOnXOff:
                    return EnumSerialHandshake.XOnXOff;
                case _CONST_strEncId_Handshake_RequestToSendXOnXOff:
                    return EnumSerialHandshake.RequestToSendXOnXOff;
                default:
                    return EnumSerialHandshake.None;
            }
        }

        /// <summary>
        /// Convert EnumSerialHandshake enum to the display string
        /// </summary>
        /// <param name="enHandshake">The target enum object</param>
        /// <returns>Display string</returns>
        public static string ToDisplayName(EnumSerialHandshake enHandshake)
        {
            return SharedUtil.GetEnumDescription(enHandshake);
        }

        /// <summary>
        /// Convert the display string to EnumSerialHandshake enum
        /// </summary>
        /// <param name="strSerialHandshake">The display string</param>
        /// <returns>EnumSerialHandshake enum</returns>
        public static EnumSerialHandshake FromDisplayName_Handshake(string strSerialHandshake)
        {
            return EnumDisplayTextHelper.EnumFromDisplayText<EnumSerialHandshake>(strSerialHandshake);
        }
    }
}
