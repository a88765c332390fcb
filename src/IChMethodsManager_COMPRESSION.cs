/*
 * Maps each supported compression method's name to the class implementing it, for use by the
 * generic methods manager.
 */
namespace ValvoVia.Sockets.SSH2;

public class IChMethodsManager_COMPRESSION : IChMethodsManager<IChMethodsManager_COMPRESSION, IChCompression>
{
	protected override Dictionary<string, Type> GetAllMethodsCore()
	{
		// Keys come from each class's Name constant; two equal names would make this initializer
		// throw.
		return new Dictionary<string, Type> {
			{ IChCompression_none.Name, typeof( IChCompression_none ) },
			{ IChCompression_zlib_openssh_com.Name, typeof( IChCompression_zlib_openssh_com ) },
			{ IChCompression_zlib.Name, typeof( IChCompression_zlib ) }
		};
	}
}
