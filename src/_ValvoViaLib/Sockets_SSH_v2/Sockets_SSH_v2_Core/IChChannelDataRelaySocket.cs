/*
 * The constructor takes over the channel's data, EOF and close callbacks and starts RelayAsync.
 * RelayAsync connects a TcpClient and passes each chunk read from it to the send function until
 * the stream ends or fails. Channel data that arrives before the connect completes waits on a
 * completion source, which Close resolves with false if the relay ends first. An EOF from the
 * channel half-closes the socket's sending side. Close runs only once, guarded by an interlocked
 * flag, and asks the owner to close the channel unless the channel's own close started it.
 */
using System.Net.Sockets;

namespace ValvoVia.Sockets.SSH2 {

	//
	//	Relays a channel's data to a local TCP socket and back (e.g. X11 forwarding to the local X server).
	//
	public class IChChannelDataRelaySocket {
		private readonly IChChannel				m_CHANNEL;
		private readonly ChannelDataCallback	m_FUNC_SendToRemote;
		private readonly Action<IChChannel>		m_FUNC_CloseLocalChannel;
		private readonly TcpClient				m_SOCKET	= new TcpClient();
		/// <summary>
		/// 0 while open; Close swaps in 1, so only the first caller disposes the socket and
		/// notifies the owner.
		/// </summary>
		private int								m_iClosed;
		/// <summary>
		/// Resolved true by RelayAsync once connected, or false by Close; OnChannelData blocks on
		/// it so nothing is written to an unconnected socket.
		/// </summary>
		private readonly TaskCompletionSource<bool>	m_TCS_Connected	= new TaskCompletionSource<bool>();

		public IChChannelDataRelaySocket(IChChannel BaseChannel, ChannelDataCallback SendToRemoteFunc, Action<IChChannel> CloseLocalChannelFunc,
		                                 string strSocketAddr, int iSocketPort) {
			m_CHANNEL				= BaseChannel;
			m_FUNC_SendToRemote		= SendToRemoteFunc;
			m_FUNC_CloseLocalChannel= CloseLocalChannelFunc;

			m_CHANNEL.LOCAL.OnChannelData		= OnChannelData;
			m_CHANNEL.LOCAL.OnChannelMsg_EOF	= OnChannelEOF;
			m_CHANNEL.LOCAL.OnChannelMsg_CLOSE	= OnChannelClose;

			// The task is not awaited: RelayAsync catches its own failures and always ends with
			// Close.
			_ = RelayAsync(strSocketAddr, iSocketPort);
		}

		private async Task RelayAsync(string strSocketAddr, int iSocketPort) {
			byte[] ARR_btBuffer = new byte[32 * 1024];
			try {
				await m_SOCKET.ConnectAsync(strSocketAddr, iSocketPort);
				// TrySetResult, since Close may already have resolved it with false.
				m_TCS_Connected.TrySetResult(true);
				NetworkStream stream = m_SOCKET.GetStream();
				int iRead;
				while ((iRead = await stream.ReadAsync(ARR_btBuffer, 0, ARR_btBuffer.Length)) > 0) {
					// The same buffer is refilled by the next read, so the bytes are only valid
					// during this call.
					m_FUNC_SendToRemote(m_CHANNEL, ARR_btBuffer, 0, iRead);
				}
			}
			catch {
				// The local socket failed or closed: the channel closes with it.
			}
			// Reached on end of stream (a read of 0) or on any failure; both close the channel
			// through the owner.
			Close(true);
		}

		private void OnChannelData(IChChannel CHANNEL_target, byte[] ARR_btData, int iOffset, int iSize) {
			try {
				// Blocks the calling thread until connected or closed; after a close the write
				// fails, the catch calls Close again and that call returns at once.
				m_TCS_Connected.Task.Wait();
				m_SOCKET.GetStream().Write(ARR_btData, iOffset, iSize);
			}
			catch {
				Close(true);
			}
		}

		private void OnChannelEOF(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd) {
			try {
				// Half-close: the local peer sees end of stream while its replies can still be
				// read and relayed; a failure, such as an already disposed socket, is ignored.
				m_SOCKET.Client.Shutdown(SocketShutdown.Send);
			}
			catch {
			}
		}

		private void OnChannelClose(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd) {
			// false: the channel is already closing from its side, so only the socket is disposed.
			Close(false);
		}

		private void Close(bool bCloseLocalChannel) {
			if (Interlocked.Exchange(ref m_iClosed, 1) != 0) {
				return;
			}

			m_SOCKET.Dispose();
			m_TCS_Connected.TrySetResult(false);
			if (bCloseLocalChannel) {
				m_FUNC_CloseLocalChannel(m_CHANNEL);
			}
		}
	}

}
