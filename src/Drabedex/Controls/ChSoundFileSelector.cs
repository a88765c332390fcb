/*
 * Lets the user choose one name from a list of sound files and a volume, and plays the chosen file
 * on demand. The combo box and slider are bound two-way to SelectedSoundFileName and Volume, so
 * bindings on those properties see every change. SetSoundFileList supplies the names together with
 * the folder and extension that PlaySelectedSound joins to them, so it must be called before
 * playing can find a file. InitSoundFileList only refills a name list through a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using ValvoVia.Util;

namespace Drabedex.Controls
{
    // Picks a sound file (by name, in a folder) and its volume (0-100), with a button that plays it.
    public class ChSoundFileSelector : Grid
    {
        public static readonly DependencyProperty SelectedSoundFileNameProperty = DependencyProperty.Register(nameof(SelectedSoundFileName), typeof(string),
            typeof(ChSoundFileSelector), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty VolumeProperty = DependencyProperty.Register(nameof(Volume), typeof(int),
            typeof(ChSoundFileSelector), new FrameworkPropertyMetadata(50, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public string SelectedSoundFileName { get => (string)GetValue(SelectedSoundFileNameProperty); set => SetValue(SelectedSoundFileNameProperty, value); }
        public int Volume { get => (int)GetValue(VolumeProperty); set => SetValue(VolumeProperty, value); }

        public bool IsListInitialized { get; private set; }

        private readonly ComboBox m_CTRL_FileComboBox = new ComboBox();
        private readonly MediaPlayer m_SoundPlayer = new MediaPlayer();
        private string m_strSoundFolderPath = string.Empty;
        private string m_strSoundFileExt = string.Empty;

        public ChSoundFileSelector()
        {
            // Column 0 holds the combo box, which stays in the default column, and takes the rest
            // of the width; column 1 fits the play button, and column 2 gives the slider a fixed
            // 80 units.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

            m_CTRL_FileComboBox.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(SelectedSoundFileName)) { Source = this, Mode = BindingMode.TwoWay });
            Children.Add(m_CTRL_FileComboBox);

            Button PlayButton = new Button { Content = CommandUtil.CreateGlyph("\uE768"), ToolTip = "Play", Margin = new Thickness(4, 0, 4, 0) };
            PlayButton.Click += (sender, e) => PlaySelectedSound();
            SetColumn(PlayButton, 1);
            Children.Add(PlayButton);

            Slider VolumeSlider = new Slider { Minimum = 0, Maximum = 100, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Volume" };
            VolumeSlider.SetBinding(RangeBase.ValueProperty, new Binding(nameof(Volume)) { Source = this, Mode = BindingMode.TwoWay });
            SetColumn(VolumeSlider, 2);
            Children.Add(VolumeSlider);
        }

        // Refills the list of sound file names (without their extension).
        public static void InitSoundFileList(IList<string> LIST_SoundFileNames, Action<IList<string>> FillFileNamesFunc)
        {
            // The callback receives the list already empty, so it only has to add names.
            LIST_SoundFileNames.Clear();
            FillFileNamesFunc(LIST_SoundFileNames);
        }

        public void SetSoundFileList(IList<string> LIST_SoundFileNames, string strSoundFolderPath, string strSoundFileExt)
        {
            m_strSoundFolderPath = strSoundFolderPath ?? string.Empty;
            m_strSoundFileExt = strSoundFileExt ?? string.Empty;
            // The same list object becomes the items source; it is not copied.
            m_CTRL_FileComboBox.ItemsSource = LIST_SoundFileNames;
            IsListInitialized = true;
        }

        private void PlaySelectedSound()
        {
            if (string.IsNullOrEmpty(SelectedSoundFileName))
                return;
            // The extension is appended as it is, so it must carry its dot: folder C:\Sounds, name
            // bell and extension .wav give C:\Sounds\bell.wav.
            string strFilePath = Path.Combine(m_strSoundFolderPath, SelectedSoundFileName + m_strSoundFileExt);
            if (!File.Exists(strFilePath))
                return;

            m_SoundPlayer.Open(new Uri(strFilePath, UriKind.Absolute));
            // Dividing by 100.0 rather than 100 avoids integer division: Volume 75 gives 0.75, and
            // 150 is clamped to 100, giving 1.0.
            m_SoundPlayer.Volume = Math.Clamp(Volume, 0, 100) / 100.0;
            m_SoundPlayer.Play();
        }
    }
}
