namespace ValvoVia.Sockets.SSH2
{
	/// <summary>
	/// 클라이언트 "USERAUTH_REQUEST" 생성 시 사용될 유저 인증 방식 중 하나인 "none" 을 구현한 클래스...
	/// </summary>
	public class IChUserAuth_none : IChUserAuth
	{
		// [Init]...
		public const string Name = "none";
		public IChUserAuth_none() : base(Name)
		{
		}
	}
}
