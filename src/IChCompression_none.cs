/*
 * Registers the "none" method, which keeps the base pass-through behaviour.
 */
namespace ValvoVia.Sockets.SSH2;

/*
 * Method: none
*/
public class IChCompression_none : IChCompression
{
	public const string Name = "none";

	public IChCompression_none() : base( Name )
	{ }
}
