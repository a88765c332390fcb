/*
 * Extends the screen property set with a FONT sub-object and re-raises its property changes
 * through the inherited NotifyPropertyChanged. It passes FONT and its name along with the changed
 * property name.
 */
using System.ComponentModel;

using ValvoVia;
using static ValvoVia.Text.CharacterEncoding;

namespace ValvoVia.Terminal.Session.ConfigurationProfile
{
//-----------------------------------------------------------------------------
//	画面設定
//-----------------------------------------------------------------------------

public class IChConfigurationProfile_SCREEN : IChConfigurationProfileProperties_SCREEN
{
public IChConfigurationProfile_SCREEN()
{
	// FONT's initializer has already run here, so the handler is attached to the same instance the
	// getter returns.
	FONT.PropertyChanged	+= FONT_PropertyChanged;
}

//---------------------------------------------------------------------------
// プロパティ
//---------------------------------------------------------------------------
public IChConfigurationProfileProperties_FONT FONT { get; }	= new();	// フォント

//---------------------------------------------------------------------------
// プロパティが更新された
//---------------------------------------------------------------------------
private void FONT_PropertyChanged(object? sender, PropertyChangedEventArgs e)
{
	NotifyPropertyChanged(sender,
		new object[]{	FONT },
		new string[]{	nameof(FONT) },
		e.PropertyName);
}

};

}
