/*
 * Compresses or decompresses a packet stream with zlib, keeping one ZLibStream over a MemoryStream
 * so the compression context carries over between packets. Init must run first; until then, or
 * after Dispose, Process returns null with an output size of 0. The returned buffer is reused and
 * may be longer than the data, so only the first iOutputSize bytes are valid.
 */
using System.IO.Compression;

namespace ValvoVia.Sockets.SSH2;

/*
 * Base Class for 'zlib'
*/
public class IChCompression_zlib_base : IChCompression
{
	private MemoryStream m_STREAM;
	private ZLibStream m_ZLibStream;
	private byte[] m_ARR_btOutput;
	private bool m_bDecompress;

	protected IChCompression_zlib_base( string StrName ) : base( StrName )
	{ }

	protected override void Dispose( bool bDisposing )
	{
		if ( bDisposing )
		{
			m_ZLibStream?.Dispose();
			m_ZLibStream = null;

			m_STREAM?.Dispose();
			m_STREAM = null;
		}

		base.Dispose( bDisposing );
	}

	public override void Init( bool bCompress )
	{
		m_STREAM = new MemoryStream();
		m_bDecompress = !bCompress;
		m_ZLibStream = new ZLibStream( m_STREAM, bCompress ? CompressionMode.Compress : CompressionMode.Decompress, true );
	}

	public override byte[] Process( byte[] ARR_btInput, int iInputOffset, int iInputSize, out int iOutputSize )
	{
		if ( m_STREAM == null || m_ZLibStream == null )
		{
			iOutputSize = 0;

			return null;
		}

		if ( m_bDecompress )
		{
			return Decompress( ARR_btInput, iInputOffset, iInputSize, out iOutputSize );
		}

		// Process through ZLibStream
		m_ZLibStream.Write( ARR_btInput, iInputOffset, iInputSize );
		// Flush pushes everything written so far into the MemoryStream, so this call's output is
		// complete without closing the stream.
		m_ZLibStream.Flush();

		iOutputSize = ( int ) m_STREAM.Length;

		// Grow buffer if needed
		m_ARR_btOutput ??= new byte[iOutputSize];
		if ( m_ARR_btOutput.Length < iOutputSize )
		{
			m_ARR_btOutput = new byte[iOutputSize];
		}

		// Transition to Read State
		m_STREAM.Position = 0;
		// Reading everything out and then emptying the MemoryStream limits each call's output to
		// its own input.
		m_STREAM.Read( m_ARR_btOutput, 0, iOutputSize );

		// Reset the underlying buffer
		m_STREAM.SetLength( 0 );
		m_STREAM.Position = 0;

		return m_ARR_btOutput;
	}

	// The receive side: the compressed bytes go under the decompressing stream, and all it gives back is read out.
	private byte[] Decompress( byte[] ARR_btInput, int iInputOffset, int iInputSize, out int iOutputSize )
	{
		m_STREAM.SetLength( 0 );
		m_STREAM.Write( ARR_btInput, iInputOffset, iInputSize );
		m_STREAM.Position = 0;

		// Example: 100 input bytes start a 400-byte buffer, which is doubled whenever a read fills
		// it.
		m_ARR_btOutput ??= new byte[Math.Max( 256, iInputSize * 4 )];
		iOutputSize = 0;
		int iRead;
		while ( ( iRead = m_ZLibStream.Read( m_ARR_btOutput, iOutputSize, m_ARR_btOutput.Length - iOutputSize ) ) > 0 )
		{
			iOutputSize += iRead;
			if ( iOutputSize == m_ARR_btOutput.Length )
			{
				Array.Resize( ref m_ARR_btOutput, m_ARR_btOutput.Length * 2 );
			}
		}

		return m_ARR_btOutput;
	}
}
