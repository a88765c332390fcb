/*
 * Delays zlib until Reset: Init only records the direction and tears down any streams. Process
 * returns null with size 0 until Reset builds the streams, and before any Init it passes data
 * through.
 */
namespace ValvoVia.Sockets.SSH2;

/*
 * Method: zlib@openssh.com
*/
public class IChCompression_zlib_openssh_com : IChCompression_zlib_base
{
	public const string Name = "zlib@openssh.com";

	private bool? m_bCompress = null;

	public IChCompression_zlib_openssh_com() : base( Name )
	{ }

	public override void Init( bool bCompress )
	{
		m_bCompress = bCompress;
		Dispose( true );
	}

	public override void Reset()
	{
		base.Init( m_bCompress ?? false );
	}

	public override byte[] Process( byte[] ARR_btInput, int iInputOffset, int iInputSize, out int iOutputSize )
	{
		if ( !m_bCompress.HasValue )
		{
			iOutputSize = iInputSize;

			return null;
		}

		return base.Process( ARR_btInput, iInputOffset, iInputSize, out iOutputSize );
	}
}
