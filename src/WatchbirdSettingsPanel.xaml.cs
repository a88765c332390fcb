/*
 * The panel's state lives in one settings object that the constructor loads from the XML file and
 * sets as DataContext, so the XAML bindings edit it directly through property-change
 * notifications. The add and remove buttons change the observable keyword group collection in
 * place. Nothing is written until SaveSettings runs. Apply calls it before raising
 * ApplySettingsRequested, so the file already holds the new values when listeners are told. Load
 * and Save share one layout: a root element with attributes for the scalar settings and one
 * KeywordGroup child per group.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

using ValvoVia;
using ValvoVia.Controls.Extensions;
using ValvoVia.Terminal.Session;
using Drabedex.Controls;

namespace Drabedex.DockPanes
{
	/// <summary>
	/// The Watchbird's side settings panel: the line limit, the font and the keyword groups (highlight colours, sound,
	/// bookmark), kept in the home folder's Watchbird folder.
	/// </summary>
	public partial class WatchbirdSettingsPanel : UserControl, IIChSideSettingsPanel
	{
		/// <summary>
		/// One highlight rule shown as a row of the panel. Null strings are stored as empty because
		/// Save passes every property to an XAttribute, which rejects a null value.
		/// </summary>
		internal class IChKeywordGroup : IChNotifyPropertyChanged
		{
			private string m_strKeywords = string.Empty;
			private bool m_bMatchWholeWord;
			private Color m_clText = Colors.Black;
			private Color m_clBackground = Colors.Yellow;
			private string m_strSoundFileName = string.Empty;
			private IChBookmarkManager.EnumBookmarkType? m_enBookmarkType;

			public string Keywords { get => m_strKeywords; set => SetValue(ref m_strKeywords, value ?? string.Empty); }
			public bool MatchWholeWord { get => m_bMatchWholeWord; set => SetValue(ref m_bMatchWholeWord, value); }
			public Color TextColor { get => m_clText; set => SetValue(ref m_clText, value); }
			public Color BackgroundColor { get => m_clBackground; set => SetValue(ref m_clBackground, value); }
			public string SoundFileName { get => m_strSoundFileName; set => SetValue(ref m_strSoundFileName, value ?? string.Empty); }
			public IChBookmarkManager.EnumBookmarkType? BookmarkType { get => m_enBookmarkType; set => SetValue(ref m_enBookmarkType, value); }
			/// <summary>
			/// Null is offered as the first choice. Save writes it as an empty attribute, which
			/// fails to parse in Load and so comes back as null.
			/// </summary>
			public IChBookmarkManager.EnumBookmarkType?[] BookmarkTypes => [null, IChBookmarkManager.EnumBookmarkType.AnchorOnly, IChBookmarkManager.EnumBookmarkType.FullLine];
		}

		internal class IChWatchbirdSettings : IChNotifyPropertyChanged
		{
			private const string _CONST_strFileName = "WatchbirdSettings.xml";

			/// <summary>
			/// These defaults remain when the file is missing or has no root element.
			/// </summary>
			private int m_iMaxLineCount = 10000;
			private string m_strFontName = "Consolas";
			private double m_dFontSize = 10;

			public int MaxLineCount { get => m_iMaxLineCount; set => SetValue(ref m_iMaxLineCount, value); }
			public string FontName { get => m_strFontName; set => SetValue(ref m_strFontName, value ?? string.Empty); }
			public double FontSize { get => m_dFontSize; set => SetValue(ref m_dFontSize, value); }
			public ObservableCollection<IChKeywordGroup> KeywordGroups { get; } = new ObservableCollection<IChKeywordGroup>();

			private static string GetAbsFilePath(IChHomeFolderManager HomeFolderManager) => Path.Combine(HomeFolderManager.DIRPATH_Watchbird, _CONST_strFileName);

			public void Load(IChHomeFolderManager HomeFolderManager)
			{
				// Clearing first makes a second Load replace the groups rather than append to
				// them, even when the file turns out to be missing.
				KeywordGroups.Clear();
				string strAbsFilePath = GetAbsFilePath(HomeFolderManager);
				if (!File.Exists(strAbsFilePath))
					return;

				// Passing true turns a malformed file into an empty document, whose null Root ends
				// the load with no groups.
				XElement XmlRoot = XmlHelper.LoadXmlFromFile(strAbsFilePath, true).Root;
				if (XmlRoot == null)
					return;

				MaxLineCount = StringToValueHelper.ToInt((string)XmlRoot.Attribute("MaxLineCount"), MaxLineCount);
				// An absent attribute keeps the current font name, while an empty one is taken as
				// it stands.
				FontName = (string)XmlRoot.Attribute("FontName") ?? FontName;
				FontSize = StringToValueHelper.ToDouble((string)XmlRoot.Attribute("FontSize"), FontSize);
				foreach (XElement XmlGroup in XmlRoot.Elements("KeywordGroup"))
				{
					// An absent attribute reads as null. Keywords and SoundFileName turn it into
					// an empty string, MatchWholeWord into false, and ToColor into the same
					// colours a new group starts with.
					KeywordGroups.Add(new IChKeywordGroup
					{
						Keywords = (string)XmlGroup.Attribute("Keywords"),
						MatchWholeWord = (bool?)XmlGroup.Attribute("MatchWholeWord") ?? false,
						TextColor = ToColor((string)XmlGroup.Attribute("TextColor"), Colors.Black),
						BackgroundColor = ToColor((string)XmlGroup.Attribute("BackgroundColor"), Colors.Yellow),
						SoundFileName = (string)XmlGroup.Attribute("SoundFileName"),
						BookmarkType = Enum.TryParse((string)XmlGroup.Attribute("BookmarkType"), out IChBookmarkManager.EnumBookmarkType enType) ? enType : null,
					});
				}
			}

			public void Save(IChHomeFolderManager HomeFolderManager)
			{
				// Colours are written with Color.ToString as "#AARRGGBB" text, which
				// ColorConverter parses back in Load.
				XElement XmlRoot = new XElement("Watchbird",
					new XAttribute("MaxLineCount", MaxLineCount),
					new XAttribute("FontName", FontName),
					new XAttribute("FontSize", FontSize),
					KeywordGroups.Select(Group => new XElement("KeywordGroup",
						new XAttribute("Keywords", Group.Keywords),
						new XAttribute("MatchWholeWord", Group.MatchWholeWord),
						new XAttribute("TextColor", Group.TextColor.ToString()),
						new XAttribute("BackgroundColor", Group.BackgroundColor.ToString()),
						new XAttribute("SoundFileName", Group.SoundFileName),
						new XAttribute("BookmarkType", Group.BookmarkType?.ToString() ?? string.Empty))));

				// The folder is created first because XmlWriter.Create fails on a directory that
				// does not exist.
				Directory.CreateDirectory(HomeFolderManager.DIRPATH_Watchbird);
				XmlHelper.SaveXmlToFile(new XDocument(XmlRoot), GetAbsFilePath(HomeFolderManager));
			}

			private static Color ToColor(string strColor, Color clDefault)
			{
				// Text the converter rejects with a FormatException falls back to the default, as
				// does an absent or empty attribute.
				try { return string.IsNullOrEmpty(strColor) ? clDefault : (Color)ColorConverter.ConvertFromString(strColor); }
				catch (FormatException) { return clDefault; }
			}
		}

		private readonly IChWatchbirdSettings m_SETTINGS = new IChWatchbirdSettings();

		public event EventHandler CloseRequested;
		public event EventHandler ApplySettingsRequested;

		public WatchbirdSettingsPanel()
		{
			InitializeComponent();
			// Loading before DataContext is assigned makes the bindings start from the stored
			// values.
			m_SETTINGS.Load(App.HomeFolderManager);
			DataContext = m_SETTINGS;
		}

		// The panel's settings are saved whenever it closes (they are few).
		public void SaveSettings(bool bOnlyIfModified)
		{
			m_SETTINGS.Save(App.HomeFolderManager);
		}

		private void OnClick_Close(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

		private void OnClick_AddKeywordGroup(object sender, RoutedEventArgs e) => m_SETTINGS.KeywordGroups.Add(new IChKeywordGroup());

		private void OnClick_RemoveKeywordGroup(object sender, RoutedEventArgs e)
		{
			// The clicked element's DataContext names the group to remove. Any other DataContext
			// leaves the list unchanged.
			if ((sender as FrameworkElement)?.DataContext is IChKeywordGroup Group)
				m_SETTINGS.KeywordGroups.Remove(Group);
		}

		private void OnClick_Apply(object sender, RoutedEventArgs e)
		{
			SaveSettings(false);
			ApplySettingsRequested?.Invoke(this, EventArgs.Empty);
		}
	}
}
