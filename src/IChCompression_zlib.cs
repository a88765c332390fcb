namespace ValvoVia.Sockets.SSH2;

/*
 * Method: zlib
 * Deflate(RFC1951) Compression with 32 bit Check(RFC1950)
*/
public class IChCompression_zlib : IChCompression_zlib_base
{
	public const string Name = "zlib";

	public IChCompression_zlib() : base( Name )
	{ }
}
