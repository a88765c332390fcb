/*
 * Drives a serial port as a terminal link: settings arrive from a session token, are converted
 * from the token's own enums to System.IO.Ports values, applied one by one to a new SerialPort,
 * echoed to the status output, and only then is the port opened. Incoming bytes reach the shared
 * processing delegate from the DataReceived handler, while sends, breaks and modem lines act on
 * the same m_SerialPort field. Close nulls that field before tearing the port down, so every other
 * member first copies it to a local and stops when it is null. Static helpers list ports and
 * choice lists for a settings UI.
 */
using ValvoVia.Terminal.Controls;
using ValvoVia.SerialDevice;
using ValvoVia.Terminal.Session.SessionToken;

using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;

using Windows.Devices.Enumeration;

namespace ValvoVia.Sockets.Serial
{
	public class IChSerialDevice : IChLink
	{
		public override string ConnectionTypeIdentName => "SerialDevice";
		public override string ConnectionTypeDisplayName => "Serial";

		/// <summary>
		/// Size of the receive buffer and the largest count asked of each SerialPort.Read call.
		/// </summary>
		private const int _CONST_iReadBufferSize = 4096;
		private const string _CONST_strErrorMsg_OpenFailedFmt = "{0} is already in use or cannot be accessed.";

		/// <summary>
		/// Allocated once and reused by every DataReceived event, so bytes are only valid until the
		/// processing delegate returns.
		/// </summary>
		private byte[] m_ARR_btRecv = new byte[_CONST_iReadBufferSize];
		private SerialPort m_SerialPort = null;
		private string m_strDeviceDisplayName = null;

		/// <summary>
		/// Reads false while no port exists; a set with no port is silently dropped, and a failing
		/// set is reported to the status output rather than thrown.
		/// </summary>
		public bool IsDataTerminalReadyEnabled
		{
			get => m_SerialPort?.DtrEnable ?? false;
			set { if (m_SerialPort != null) { try { m_SerialPort.DtrEnable = value; } catch (Exception ex) { this.WriteStatusLine(ex); } } }
		}

		public bool IsRequestToSendEnabled
		{
			get => m_SerialPort?.RtsEnable ?? false;
			set { if (m_SerialPort != null) { try { m_SerialPort.RtsEnable = value; } catch (Exception ex) { this.WriteStatusLine(ex); } } }
		}

		public int BreakSignalLength { get; set; } = SerialDeviceConst.BreakSignalLength;

		public IChSerialDevice(IIChTerminalScreen TerminalScreen) : base(TerminalScreen)
		{
		}

		/// <summary>
		/// Prefers the stored device name, then the port's own name, and falls back to a fixed
		/// placeholder when neither exists.
		/// </summary>
		override public string GetRemoteAddressCaption(bool bLongText = false)
		{
			if (!string.IsNullOrEmpty(m_strDeviceDisplayName))
				return m_strDeviceDisplayName;

			return (m_SerialPort?.PortName ?? "(unknown-device)");
		}

		/// <summary>
		/// Starts at 9600 baud, 8 data bits, one stop bit, and the enum defaults for Parity and
		/// Handshake, which are None in System.IO.Ports.
		/// </summary>
		public class IChSettings
		{
			public int BaudRate { get; set; } = 9600;
			public ushort DataBits { get; set; } = 8;
			public System.IO.Ports.Parity Parity { get; set; }
			public System.IO.Ports.StopBits StopBits { get; set; } = System.IO.Ports.StopBits.One;
			public System.IO.Ports.Handshake Handshake { get; set; }

			/// <summary>
			/// With no source the defaults stay; with one, the unsigned baud rate is cast to int
			/// and each enum goes through the converters below.
			/// </summary>
			public IChSettings(IChSessionTokenProperties_SerialDevice InitSource = null)
			{
				if (InitSource != null)
				{
					this.BaudRate = (int)InitSource.BaudRate;
					this.DataBits = InitSource.DataBits;
					this.Parity = ToParity(InitSource.Parity);
					this.StopBits = ToStopBits(InitSource.StopBits);
					this.Handshake = ToHandshake(InitSource.Handshake);
				}
			}

			/// <summary>
			/// Values not listed, including None, map to Parity.None; each of these converter pairs
			/// falls back the same way, so an unknown value never throws.
			/// </summary>
			static public System.IO.Ports.Parity ToParity(EnumSerialParity enSerialParity)
			{
				switch (enSerialParity)
				{
					case EnumSerialParity.Odd:
						return System.IO.Ports.Parity.Odd;
					case EnumSerialParity.Even:
						return System.IO.Ports.Parity.Even;
					case EnumSerialParity.Mark:
						return System.IO.Ports.Parity.Mark;
					case EnumSerialParity.Space:
						return System.IO.Ports.Parity.Space;
				}
				return System.IO.Ports.Parity.None;
			}

			static public EnumSerialParity ToSerialParity(System.IO.Ports.Parity enParity)
			{
				switch (enParity)
				{
					case System.IO.Ports.Parity.Odd:
						return EnumSerialParity.Odd;
					case System.IO.Ports.Parity.Even:
						return EnumSerialParity.Even;
					case System.IO.Ports.Parity.Mark:
						return EnumSerialParity.Mark;
					case System.IO.Ports.Parity.Space:
						return EnumSerialParity.Space;
				}
				return EnumSerialParity.None;
			}

			/// <summary>
			/// StopBits.None has no case in either direction and so becomes One.
			/// </summary>
			static public System.IO.Ports.StopBits ToStopBits(EnumSerialStopBits enSerialStopBits)
			{
				switch (enSerialStopBits)
				{
					case EnumSerialStopBits.OnePointFive:
						return System.IO.Ports.StopBits.OnePointFive;
					case EnumSerialStopBits.Two:
						return System.IO.Ports.StopBits.Two;
				}
				return System.IO.Ports.StopBits.One;
			}

			static public EnumSerialStopBits ToSerialStopBits(System.IO.Ports.StopBits enStopBits)
			{
				switch (enStopBits)
				{
					case System.IO.Ports.StopBits.OnePointFive:
						return EnumSerialStopBits.OnePointFive;
					case System.IO.Ports.StopBits.Two:
						return EnumSerialStopBits.Two;
				}
				return EnumSerialStopBits.One;
			}

			static public System.IO.Ports.Handshake ToHandshake(EnumSerialHandshake enSerialHandshake)
			{
				switch (enSerialHandshake)
				{
					case EnumSerialHandshake.RequestToSend:
						return System.IO.Ports.Handshake.RequestToSend;
					case EnumSerialHandshake.XOnXOff:
						return System.IO.Ports.Handshake.XOnXOff;
					case EnumSerialHandshake.RequestToSendXOnXOff:
						return System.IO.Ports.Handshake.RequestToSendXOnXOff;
				}
				return System.IO.Ports.Handshake.None;
			}

			static public EnumSerialHandshake ToSerialHandshake(System.IO.Ports.Handshake enHandshake)
			{
				switch (enHandshake)
				{
					case System.IO.Ports.Handshake.RequestToSend:
						return EnumSerialHandshake.RequestToSend;
					case System.IO.Ports.Handshake.XOnXOff:
						return EnumSerialHandshake.XOnXOff;
					case System.IO.Ports.Handshake.RequestToSendXOnXOff:
						return EnumSerialHandshake.RequestToSendXOnXOff;
				}
				return EnumSerialHandshake.None;
			}

			static public string ToDisplayName(System.IO.Ports.Parity enParity)
			{
				return IChSessionTokenProperties_SerialDevice.ToDisplayName(ToSerialParity(enParity));
			}

			static public string ToDisplayName(System.IO.Ports.StopBits enStopBits)
			{
				return IChSessionTokenProperties_SerialDevice.ToDisplayName(ToSerialStopBits(enStopBits));
			}

			static public string ToDisplayName(System.IO.Ports.Handshake enHandshake)
			{
				return IChSessionTokenProperties_SerialDevice.ToDisplayName(ToSerialHandshake(enHandshake));
			}

			/// <summary>
			/// Builds a session-token property object only to reuse its string encoding, so the
			/// format matches what Decode reads back.
			/// </summary>
			static public string Encode(int iBaudRate,
				ushort uDataBits = 8,
				System.IO.Ports.Parity enParity = System.IO.Ports.Parity.None,
				System.IO.Ports.StopBits enStopBits = System.IO.Ports.StopBits.One,
				System.IO.Ports.Handshake enHandshake = System.IO.Ports.Handshake.None)
			{
				return new IChSessionTokenProperties_SerialDevice()
				{
					BaudRate = (uint)iBaudRate,
					DataBits = uDataBits,
					Parity = ToSerialParity(enParity),
					StopBits = ToSerialStopBits(enStopBits),
					Handshake = ToSerialHandshake(enHandshake)
				}
				.EncodeSettings();
			}

			/// <summary>
			/// The decoded values pass back through the converters, so an Encode followed by Decode
			/// keeps every setting that the converters know.
			/// </summary>
			static public IChSettings Decode(string strEncodedSettings)
			{
				var DecodedSettings = new IChSessionTokenProperties_SerialDevice();
				DecodedSettings.DecodeSettings(null, strEncodedSettings);

				return new IChSettings()
				{
					BaudRate = (int)DecodedSettings.BaudRate,
					DataBits = DecodedSettings.DataBits,
					Parity = ToParity(DecodedSettings.Parity),
					StopBits = ToStopBits(DecodedSettings.StopBits),
					Handshake = ToHandshake(DecodedSettings.Handshake)
				};
			}
		}

		/// <summary>
		/// Copies the port to a local so a concurrent Close cannot null it mid-format; an empty
		/// string is returned when no port is open.
		/// </summary>
		public override async Task<string> GetConnectionInfoAsync()
		{
			var SEL_dev = m_SerialPort;
			string strInfo = string.Empty;

			if (SEL_dev != null)
			{
				// A device name such as "USB Serial Device (COM3)" already carries the port, so
				// "(COM3)" is appended only when the name does not end with it; with no device
				// name the bare port name is used.
				var strPortName = await GetDisplayNameAsync(SEL_dev.PortName, false);

				if (string.IsNullOrEmpty(strPortName))
					strPortName = SEL_dev.PortName;
				else
				{
					var strTmpPortInfo = $"({SEL_dev.PortName})";

					if (!strPortName.EndsWith(strTmpPortInfo, StringComparison.OrdinalIgnoreCase))
						strPortName = $"{strPortName} {strTmpPortInfo}";
				}
				strInfo = FormatAsConnectionInfoLine("Port Name", strPortName, bStartNewLine: false);

				var strParams = string.Format("{0}, {1}, {2}, {3}",
					SEL_dev.BaudRate,
					SEL_dev.DataBits,
					IChSettings.ToDisplayName(SEL_dev.Parity),
					IChSettings.ToDisplayName(SEL_dev.StopBits));

				strInfo += FormatAsConnectionInfoLine("Baud Rate / Data Bits / Parity / Stop Bits", strParams);
				strInfo += FormatAsConnectionInfoLine("Flow Control", IChSettings.ToDisplayName(SEL_dev.Handshake));
			}
			return strInfo;
		}

		public override void Connect(IChSessionToken SessionToken)
		{
			var ConnectionSetting = new IChSettings(SessionToken.SERIAL);
			DoConnect(EnsurePortName(SessionToken.SERIAL.PortName), ConnectionSetting);
		}

		/// <summary>
		/// A bare number becomes a COM name: "3" gives "COM3", "0" or "-5" give "COM1"; anything
		/// that fails to parse, such as "COM4", is returned unchanged.
		/// </summary>
		static public string EnsurePortName(string strOriginalPortName)
		{
			if (!string.IsNullOrEmpty(strOriginalPortName) && int.TryParse(strOriginalPortName, out var iPortNumber))
				return $"COM{(uint)(iPortNumber > 0 ? iPortNumber : 1)}";

			return strOriginalPortName;
		}

		/// <summary>
		/// Asks Windows device enumeration for devices matching the port and returns the first name
		/// that is non-empty and differs from the port name, ignoring case. With bTrimPortNameEnd,
		/// "USB Serial Device (COM3)" becomes "USB Serial Device". Any failure or no match yields
		/// an empty string.
		/// </summary>
		async static private Task<string> GetDisplayNameAsync(string strPortName, bool bTrimPortNameEnd)
		{
			try
			{
				var devices = await DeviceInformation.FindAllAsync(Windows.Devices.SerialCommunication.SerialDevice.GetDeviceSelector(strPortName));

				if (devices != null)
				{
					foreach (var device in devices)
					{
						var strDisplayName = device.Name;

						if (!string.IsNullOrEmpty(strDisplayName) &&
							string.Compare(strDisplayName, strPortName, StringComparison.OrdinalIgnoreCase) != 0)
						{
							if (bTrimPortNameEnd)
							{
								var strPortNameEnd = $"({strPortName})";

								if (strDisplayName.EndsWith(strPortNameEnd, StringComparison.OrdinalIgnoreCase))
									strDisplayName = strDisplayName.Substring(0, strDisplayName.Length - strPortNameEnd.Length).TrimEnd();
							}
							return strDisplayName;
						}
					}
				}
			}
			catch
			{
				// HACK: Exception Ignored.
			}
			return string.Empty;
		}

		/// <summary>
		/// Blocks the caller until the lookup ends; Task.Run keeps the await from resuming on the
		/// blocked caller's context. With no device name the upper-cased port name is returned.
		/// </summary>
		static private string GetDisplayName(string strPortName)
		{
			var tokenTask = Task.Run(() => GetDisplayNameAsync(strPortName, false));
			tokenTask.Wait();

			if (!string.IsNullOrEmpty(tokenTask.Result))
				return tokenTask.Result;

			return strPortName.ToUpperInvariant();
		}

		protected void OpenSerialPort(string strPortName)
		{
			m_strDeviceDisplayName = GetDisplayName(strPortName);

			SetLinkState(EnumLinkState.Connecting);

			m_SerialPort = new SerialPort(strPortName);
			m_strDeviceDisplayName = m_SerialPort.PortName;
		}

		/// <summary>
		/// Two phases: errors before a port object exists end the call early, and errors from
		/// configuring or opening are reported after the port object exists. An empty port name
		/// only posts InvalidPortName.
		/// </summary>
		protected void DoConnect(string strPortName, IChSettings InitSettings = null)
		{
			try
			{
				m_bIsClosed = false;

				if (String.IsNullOrEmpty(strPortName))
				{
					PostErrorEvent(EnumErrorCode.InvalidPortName);
					return;
				}
				OpenSerialPort(strPortName);
			}
			catch (Exception ex)
			{
				PostErrorEvent(EnumErrorCode.ErrorMsg, ex.GetBaseException().Message);
				return;
			}

			try
			{
				// Settings and the printed summary come before Open so the port opens with the new
				// line parameters.
				ApplySettings(InitSettings);
				PrintCurrentSettings();

				// Reads block until data arrives, but a write that cannot finish within 10000 ms
				// throws.
				m_SerialPort.ReadTimeout = System.IO.Ports.SerialPort.InfiniteTimeout;
				m_SerialPort.WriteTimeout = 10000;

				// Removing the handler first keeps a reconnect from attaching it twice, which
				// would process each chunk twice.
				m_SerialPort.DataReceived -= SerialPort_DataReceived;
				m_SerialPort.DataReceived += SerialPort_DataReceived;

				m_SerialPort.Open();
				SetLinkState(EnumLinkState.Connected);
				OnConnected();
			}
			catch (Exception ex)
			{
				// A FileNotFoundException from opening is turned into a readable message naming
				// the port; other failures are posted as they are.
				if (ex is System.IO.FileNotFoundException)
					PostErrorEvent(EnumErrorCode.ErrorMsg, string.Format(_CONST_strErrorMsg_OpenFailedFmt, strPortName));
				else
					PostErrorEvent(EnumErrorCode.ErrorMsg, ex);
			}
		}

		/// <summary>
		/// Each setting is paired with its caption and applied separately, so a value the driver
		/// rejects is logged and the remaining settings are still tried. Nothing happens when no
		/// port exists or NewSettings is null.
		/// </summary>
		public void ApplySettings(IChSettings NewSettings)
		{
			var SEL_dev = m_SerialPort;

			if (SEL_dev == null || NewSettings == null)
				return;

			Tuple<string, Action>[] ARR_Opts = [
				new (
					string.Format("Baud Rate = {0}", NewSettings.BaudRate.ToString()),
					() => { SEL_dev.BaudRate = NewSettings.BaudRate; }
				),
				new (
					string.Format("Data Bits = {0}", NewSettings.DataBits.ToString()),
					() => { SEL_dev.DataBits = NewSettings.DataBits; }
				),
				new (
					string.Format("Parity    = {0}", IChSettings.ToDisplayName(NewSettings.Parity)),
					() => { SEL_dev.Parity = NewSettings.Parity; }
				),
				new (
					string.Format("Stop Bits = {0}", IChSettings.ToDisplayName(NewSettings.StopBits)),
					() => { SEL_dev.StopBits = NewSettings.StopBits; }
				),
				new (
					string.Format("Handshake = {0}", IChSettings.ToDisplayName(NewSettings.Handshake)),
					() => { SEL_dev.Handshake = NewSettings.Handshake; }
				)];

			for (int i = 0; i < ARR_Opts.Length; i++)
				ApplySettings_ITEM(ARR_Opts[i].Item1, ARR_Opts[i].Item2);
		}

		private void ApplySettings_ITEM(string strOptCaption, Action SetFunc)
		{
			try
			{
				SetFunc.Invoke();
			}
			catch (Exception ex)
			{
				WriteStatusLine("[ ERROR ] {0} - {1}", strOptCaption, ex.GetBaseException().Message);
			}
		}

		/// <summary>
		/// Shows the values the port reports after ApplySettings, so a rejected setting appears
		/// with its old value; the null entries frame the block with empty lines.
		/// </summary>
		public void PrintCurrentSettings()
		{
			var SerialDev = m_SerialPort;

			if (SerialDev == null)
				return;

			WriteStatusMultiLines([
				  null,
				 $"> Port Name    : {SerialDev.PortName}"
				,$"> Baud Rate    : {SerialDev.BaudRate}"
				,$"> Data Bits    : {SerialDev.DataBits}"
				,$"> Parity       : {IChSettings.ToDisplayName(SerialDev.Parity)}"
				,$"> Stop Bits    : {IChSettings.ToDisplayName(SerialDev.StopBits)}"
				,$"> Flow Control : {IChSettings.ToDisplayName(SerialDev.Handshake)}"
				,null
			]);
		}

		/// <summary>
		/// Runs on a SerialPort event thread. One Read takes up to 4096 bytes, then the processing
		/// delegate is called repeatedly with the position it returned until every received byte is
		/// consumed; the delegate must advance the position or this loop never ends.
		/// </summary>
		private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			var SEL_dev = m_SerialPort;

			if (SEL_dev == null)
				return;

			int iPos = 0;
			int iReceived;

			try
			{
				iReceived = SEL_dev.Read(m_ARR_btRecv, 0, _CONST_iReadBufferSize);
			}
			catch (InvalidOperationException)
			{
				return;
			}
			catch (System.IO.IOException)
			{
				return;
			}
			
			while (iPos < iReceived)
				iPos = m_FUNC_ProcessData(m_ARR_btRecv, iPos, iReceived);
		}

		public override void Close()
		{
			// Under the access lock the field is nulled before the port is closed, so handlers and
			// senders that copy the field see null rather than a disposed port.
			using (m_AccessLock.EnterScope())
			{
				var SEL_dev = m_SerialPort;
				m_SerialPort = null;
				
				if (SEL_dev != null)
				{
					// Detaching before Close keeps a late DataReceived event from reaching this
					// object.
					SEL_dev.DataReceived -= SerialPort_DataReceived;
					SEL_dev.Close();
					SEL_dev.Dispose();
				}
				base.Close();
			}
		}

		/// <summary>
		/// Resets the idle counter even when no port exists, in which case the data is dropped;
		/// writes can throw once the 10000 ms timeout passes.
		/// </summary>
		public override void SendData(byte[] ARR_btSend, int iOffset, int iSize)
		{
			ResetIdleCounter();
			m_SerialPort?.Write(ARR_btSend, iOffset, iSize);
		}

		public override void SendBreak()
		{
			SendBreakAfloat();
		}

		/// <summary>
		/// Toggles the break: an active break is cleared; otherwise it is set and, when
		/// BreakSignalLength is above zero, cleared after that many milliseconds. With a length of
		/// zero or less the break stays on until the next call. Being async void, it reports every
		/// exception to the status output because none can reach the caller.
		/// </summary>
		async private void SendBreakAfloat()
		{
			try
			{
				var SEL_dev = m_SerialPort;
				
				if (SEL_dev == null)
					return;

				if (SEL_dev.BreakState)
				{
					SEL_dev.BreakState = false;
				}
				else
				{
					SEL_dev.BreakState = true;

					if (BreakSignalLength > 0)
					{
						await Task.Delay(TimeSpan.FromMilliseconds(BreakSignalLength));
						SEL_dev.BreakState = false;
					}
				}
			}
			catch (Exception ex)
			{
				WriteStatusLine(ex);
			}
		}

		/// <summary>
		/// Fixed lists for the settings UI; the order given is the order offered.
		/// </summary>
		static public uint[] GetSelectableItems_BaudRate() => [4800, 9600, 14400, 19200, 38400, 57600, 115200, 128000];
		static public ushort[] GetSelectableItems_DataBits() => [8, 7, 6, 5, 4];
		static public EnumSerialParity[] GetSelectableItems_Parity() => [EnumSerialParity.None, EnumSerialParity.Odd, EnumSerialParity.Even, EnumSerialParity.Mark, EnumSerialParity.Space];
		static public EnumSerialStopBits[] GetSelectableItems_StopBits() => [EnumSerialStopBits.One, EnumSerialStopBits.OnePointFive, EnumSerialStopBits.Two];
		static public EnumSerialHandshake[] GetSelectableItems_Handshake() => [EnumSerialHandshake.None, EnumSerialHandshake.RequestToSend, EnumSerialHandshake.XOnXOff, EnumSerialHandshake.RequestToSendXOnXOff];

		/// <summary>
		/// ToString returns only the port name, so lists that show items by ToString display the
		/// port, not the device name.
		/// </summary>
		public class IChSerialPortItem
		{
			public string PortName { get; private set; }
			public string DisplayName { get; private set; }

			public IChSerialPortItem(string strPortName, string strDisplayName)
			{
				this.PortName = strPortName;
				this.DisplayName = strDisplayName;
			}

			public IChSerialPortItem(string strPortName)
			{
				this.PortName = strPortName;
				this.DisplayName = string.Empty;
			}

			public override string ToString()
			{
				return this.PortName;
			}

			static public IChSerialPortItem Create(string strPortName, string strDisplayName = null) =>
				new IChSerialPortItem(strPortName, strDisplayName ?? string.Empty);
		}

		/// <summary>
		/// Looks up display names one port at a time, trimmed of the "(COMn)" suffix. Returns null
		/// rather than an empty list when no ports are found, so callers must check for null.
		/// </summary>
		async static public Task<IReadOnlyList<IChSerialPortItem>> GetPortItemsAsync()
		{
			var LIST_PortItems = new List<IChSerialPortItem>();
			string[] ARR_StrPortNames = SerialPort.GetPortNames();

			foreach (var strPortName in ARR_StrPortNames)
				LIST_PortItems.Add(IChSerialPortItem.Create(strPortName, await GetDisplayNameAsync(strPortName, true)));

			return LIST_PortItems.Count > 0
				? LIST_PortItems
				: null;
		}
	}
}
