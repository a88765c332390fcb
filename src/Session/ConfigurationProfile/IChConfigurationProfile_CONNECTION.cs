/*
 * Groups the SSH, Telnet, raw-TCP and serial-device property sets of a profile into one object.
 * The constructor subscribes to each member's PropertyChanged, so edits inside any of them pass up
 * through MemberPropertyChanged. Reset resets all four in turn.
 */
using System.ComponentModel;

using ValvoVia;

namespace ValvoVia.Terminal.Session.ConfigurationProfile
{
//-----------------------------------------------------------------------------
//	接続・シリアル設定
//-----------------------------------------------------------------------------

public class IChConfigurationProfile_CONNECTION : IChNotifyPropertyChanged
{
public IChConfigurationProfile_CONNECTION()
{
	// Property initializers run before this body, so all four members exist when the handlers are
	// attached. The members are get-only and never replaced, so the subscriptions hold for the
	// object's lifetime.
	SSH.PropertyChanged			+= MemberPropertyChanged;
	TELNET.PropertyChanged		+= MemberPropertyChanged;
	TCPDirect.PropertyChanged	+= MemberPropertyChanged;
	SerialDevice.PropertyChanged+= MemberPropertyChanged;
}

//---------------------------------------------------------------------------
// プロパティ
//---------------------------------------------------------------------------
	public	IChConfigurationProfileProperties_SSH			SSH				{ get; }	= new();	// SSH
	public	IChConfigurationProfileProperties_TELNET		TELNET			{ get; }	= new();	// Telnet
	public	IChConfigurationProfileProperties_TCPDirect		TCPDirect		{ get; }	= new();	// 無変換(TCP直結)
	public	IChConfigurationProfileProperties_SerialDevice	SerialDevice	{ get; }	= new();	// シリアルデバイス

//---------------------------------------------------------------------------
// メンバのプロパティが更新された
//---------------------------------------------------------------------------
private void MemberPropertyChanged(object? sender, PropertyChangedEventArgs e)
{
	// The member array and the name array are paired by position. Adding a member means extending
	// both in the same order and subscribing to it in the constructor.
	NotifyPropertyChanged(sender,
		new object[]{	SSH	, TELNET ,	TCPDirect,	SerialDevice	}
		,new string[]{	nameof(SSH), nameof(TELNET), nameof(TCPDirect), nameof(SerialDevice) }
		, e.PropertyName);
}

//---------------------------------------------------------------------------
//	Reset
//---------------------------------------------------------------------------
public void Reset()
{
	SSH.Reset();
	TELNET.Reset();
	TCPDirect.Reset();
	SerialDevice.Reset();
}

};

}
