/*
 * Base for compression methods that passes data through unchanged: Process returns null and
 * reports the input size as the output size. IsNone matches the name "none" ignoring case, which
 * lets callers drop such objects.
 */
namespace ValvoVia.Sockets.SSH2;

public class IChCompression : IDisposable
{
	protected string m_strName = string.Empty;

	protected IChCompression( string strName )
	{
		m_strName = strName;
	}

	public void Dispose()
	{
		Dispose( true );
		GC.SuppressFinalize( this );
	}

	protected virtual void Dispose( bool bDisposing )
	{ }


	public string GetName()
	{
		return m_strName;
	}

	public bool IsNone()
	{
		return string.Compare( GetName(), "none", StringComparison.OrdinalIgnoreCase ) == 0;
	}

	public virtual void Init( bool bCompress )
	{ }

	public virtual void Reset()
	{ }

	public virtual byte[] Process( byte[] ARR_btInput, int iInputOffset, int iInputSize, out int iOutputSize )
	{
		iOutputSize = iInputSize;

		return null;
	}
}
