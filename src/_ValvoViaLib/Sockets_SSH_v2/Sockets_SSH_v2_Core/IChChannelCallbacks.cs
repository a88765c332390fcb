
/*
 * Callback shapes for a channel: a received message with its ID and packet, a slice of channel
 * data, and a slice of extended data with its type code.
 */
namespace ValvoVia.Sockets.SSH2 {

	public delegate void ChannelMsgCallback(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd);

	public delegate void ChannelDataCallback(IChChannel CHANNEL_target, byte[] ARR_btData, int iOffset, int iSize);

	public delegate void ChannelExtDataCallback(IChChannel CHANNEL_target, uint uDataType, byte[] ARR_btData, int iOffset, int iSize);

}
