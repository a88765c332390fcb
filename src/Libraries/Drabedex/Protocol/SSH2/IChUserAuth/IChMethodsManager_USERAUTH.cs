/*
 * Supplies the user-authentication method table to the generic methods manager, mapping each SSH
 * method name to the class that implements it.
 */
using System;
using System.Collections.Generic;


namespace ValvoVia.Sockets.SSH2
{
	/// <summary>
	/// SSH2 어센티케이션 매니저 클래스...
	/// </summary>
	public class IChMethodsManager_USERAUTH : IChMethodsManager<IChMethodsManager_USERAUTH, IChUserAuth>
	{
//////////////////////////////////////////////////////////////////////////

		// [OVERRIDE]...
		protected override Dictionary<string, Type> GetAllMethodsCore()
		{
			// Keys are exact SSH method names, matched verbatim against the server's list; "none"
			// is absent because the handler builds that request itself.
			return(new Dictionary<string, Type>()
			{
				{ "password", typeof(IChUserAuth_password) },
				{ "keyboard-interactive", typeof(IChUserAuth_keyboard_interactive) },
				{ "publickey", typeof(IChUserAuth_publickey) }
			});
		}

//////////////////////////////////////////////////////////////////////////
	}
}
