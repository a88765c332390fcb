using ValvoVia;

namespace ValvoVia.Terminal.Session.ConfigurationProfile
{
//-----------------------------------------------------------------------------
//	端末エミュレーション設定
//-----------------------------------------------------------------------------

public class IChConfigurationProfile_TERMINAL : IChConfigurationProfileProperties_TERMINAL
{
}

}
