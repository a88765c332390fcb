/*
 * Shows a separator-joined list as read-only text and opens a reorder editor from the Edit button.
 * The three dependency properties bind by the same names to the data context. Current binds
 * two-way by default, so the list the editor returns reaches the data context. All, Default and
 * Current are split into arrays before the editor sees them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ValvoVia.Util;

namespace Drabedex.Controls
{
    // Shows a preference list (its data context's Current, out of All and Default, joined by StringSeparator) and edits
    // its order and choice in ChReorderStringListEditor.
    public class ChStringListEditBox : Grid
    {
        public static readonly DependencyProperty CurrentProperty = DependencyProperty.Register(nameof(Current), typeof(string), typeof(ChStringListEditBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// All and Default are only read, so they keep the default one-way binding.
        /// </summary>
        public static readonly DependencyProperty AllProperty = DependencyProperty.Register(nameof(All), typeof(string), typeof(ChStringListEditBox));
        public static readonly DependencyProperty DefaultProperty = DependencyProperty.Register(nameof(Default), typeof(string), typeof(ChStringListEditBox));

        public string Current { get => (string)GetValue(CurrentProperty); set => SetValue(CurrentProperty, value); }
        public string All { get => (string)GetValue(AllProperty); set => SetValue(AllProperty, value); }
        public string Default { get => (string)GetValue(DefaultProperty); set => SetValue(DefaultProperty, value); }

        /// <summary>
        /// The same separator splits the lists here and is passed to the editor to join its result.
        /// </summary>
        public string StringSeparator { get; set; } = ",";
        public string EditorTitle { get; set; }

        public ChStringListEditBox()
        {
            // No Source is set, so these bindings resolve against the DataContext.
            SetBinding(CurrentProperty, new Binding(nameof(Current)));
            SetBinding(AllProperty, new Binding(nameof(All)));
            SetBinding(DefaultProperty, new Binding(nameof(Default)));

            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBox CurrentTextBox = new TextBox { IsReadOnly = true };
            CurrentTextBox.SetBinding(TextBox.TextProperty, new Binding(nameof(Current)) { Source = this, Mode = BindingMode.OneWay });
            Children.Add(CurrentTextBox);

            Button EditButton = new Button { Content = CommandUtil.CreateGlyph("\uE70F"), ToolTip = "Edit", Margin = new Thickness(4, 0, 0, 0) };
            EditButton.Click += (sender, e) => EditList();
            SetColumn(EditButton, 1);
            Children.Add(EditButton);
        }

        /// <summary>
        /// Null counts as empty. With "," the text "a, b,,c" splits to a, b and c, because empty
        /// entries are dropped and the rest are trimmed.
        /// </summary>
        private string[] Split(string strList) => (strList ?? string.Empty).Split(StringSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        private void EditList()
        {
            string strNewList = ChReorderStringListEditor.Show(this, EditorTitle, Split(All), Split(Default), Split(Current), StringSeparator);
            // A null result leaves Current as it was.
            if (strNewList != null)
                Current = strNewList;
        }
    }
}
