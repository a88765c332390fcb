/*
 * Colors an AvalonEdit document from a collection of IChTextMarker segments, acting as a line
 * colorizer for the editor's text view. Terminal style changes land on a current marker. While
 * that marker covers no text it is edited in place; otherwise a new marker copying its styling
 * replaces it. Apply extends the current marker over newly written text after trimming or
 * splitting any other markers that overlap that range. When a line is drawn, the nested properties
 * class turns each overlapping marker into brushes and font settings, which are applied to the
 * line outside the selection, while a dispatcher timer flips the blink phase and redraws blinking
 * markers that are on screen.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

using ValvoVia.Terminal.Controls;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Media;
using System.Windows;
using System.IO.Ports;
using System.Windows.Threading;
using System.Windows.Media.TextFormatting;

namespace ValvoVia.Terminal
{
    public class IChTextMarkerManager : DocumentColorizingTransformer
    {
        TextEditor m_CTRL_TargetEditor;
        TextSegmentCollection<IChTextMarker> m_COLL_Markers;
        /// <summary>
        /// The marker that receives attribute changes and grows as text is written. Null means no
        /// styling, and the marker may be empty while it waits for text.
        /// </summary>
        IChTextMarker m_mkrCurrent = null;
        /// <summary>
        /// Shared scratch state. ColorizeLine fills it from one marker with Init and
        /// UpdateTextProperties reads it, so Init must run before each ChangeLinePart call.
        /// </summary>
        IChColorizeLineProperties m_ColorizeLineProp;
        IChColorMap m_ColorMap;
        /// <summary>
        /// Markers whose blink phase must be redrawn. Entries that have shrunk to zero length are
        /// dropped on the next timer tick.
        /// </summary>
        List<IChTextMarker> m_LIST_BlinkMarkers = new List<IChTextMarker>();
        /// <summary>
        /// Buffers for changes found while the marker collection is being enumerated; they are
        /// applied after the loop and then cleared. RemoveIntersectingMarkerRange and ColorizeLine
        /// share the removal buffer.
        /// </summary>
        List<IChTextMarker> m_LIST_MarkersToRemove = new List<IChTextMarker>();
        List<IChTextMarker> m_LIST_MarkersToAdd = new List<IChTextMarker>();
        DispatcherTimer? m_TIMER_Blink = null;

        public EnumTextAttribute CurrentAttribute
        {
            get { return m_mkrCurrent?.Attribute ?? EnumTextAttribute.None; }
        }
        public IChColorMap ColorMap
        {
            get { return m_ColorMap; }
        }
        public bool UseBoldFontStyleForTextAttribute
        {
            get { return m_ColorizeLineProp.UseBoldFontStyle; }
            set { m_ColorizeLineProp.UseBoldFontStyle = value; }
        }

        public IChTextMarkerManager(TextEditor EditCtrl)
        {
            m_CTRL_TargetEditor = EditCtrl;
            m_COLL_Markers = new TextSegmentCollection<IChTextMarker>(m_CTRL_TargetEditor.Document);
            m_ColorMap = new IChColorMap();
            m_ColorizeLineProp = new IChColorizeLineProperties(m_ColorMap);
        }

        public bool CurrentAttribute_HasBackgroundColor()
        {
            return (((m_mkrCurrent?.Attribute ?? EnumTextAttribute.None) & (EnumTextAttribute.BackgroundIndex | EnumTextAttribute.BackgroundRGB)) != 0);
        }

        /// <summary>
        /// Builds the new marker from the old current one so that earlier styling carries over. The
        /// new marker is registered for blinking if its inherited or added flags include Blink.
        /// </summary>
        private void ReplaceCurrentMarker(EnumTextAttribute enAddAttr)
        {
            m_mkrCurrent = IChTextMarker.Create(m_mkrCurrent, enAddAttr);
            m_COLL_Markers.Add(m_mkrCurrent);
            if (m_mkrCurrent.HasAttribute(EnumTextAttribute.Blink))
            {
                m_LIST_BlinkMarkers.Add(m_mkrCurrent);
                BlinkTimer_START();
            }
        }

        /// <summary>
        /// The default 0,0 range yields an empty marker that later setters can edit in place.
        /// </summary>
        private void ReplaceCurrentMarker(int iStartOffset = 0, int iEndOffset = 0)
        {
            m_mkrCurrent = IChTextMarker.Create(m_mkrCurrent, iStartOffset, iEndOffset);
            m_COLL_Markers.Add(m_mkrCurrent);
            if (m_mkrCurrent.HasAttribute(EnumTextAttribute.Blink))
            {
                m_LIST_BlinkMarkers.Add(m_mkrCurrent);
                BlinkTimer_START();
            }
        }

        /// <summary>
        /// The timer is created once and reused. Its interval is the value from
        /// Win32Helper.GetCaretBlinkTime, but never shorter than 640 ms, and calling this while the
        /// timer runs does nothing.
        /// </summary>
        private void BlinkTimer_START()
        {
            if (m_TIMER_Blink == null)
            {
                m_TIMER_Blink = new()
                {
                    Interval = TimeSpan.FromMilliseconds(Math.Max(Win32Helper.GetCaretBlinkTime(), 640)),
                };
                m_TIMER_Blink.Tick += OnBlinkTimer_Tick;
            }
            if (m_TIMER_Blink.IsEnabled)
            {
                return;
            }
            m_TIMER_Blink.Start();
        }
        private void BlinkTimer_STOP()
        {
            m_TIMER_Blink?.Stop();
        }

        /// <summary>
        /// Each tick flips the blink phase and then asks the text view to redraw the blink markers
        /// that overlap the lines on screen. The redraw makes ColorizeLine pick up the new phase.
        /// </summary>
        private void OnBlinkTimer_Tick(object? sender, EventArgs e)
        {
            if (m_LIST_BlinkMarkers.Count <= 0)
            {
                BlinkTimer_STOP();
                return;
            }

            bool bAllMarkersAreVisible = true;
            TextView view = m_CTRL_TargetEditor.TextArea.TextView;
            // The first and last shown lines are found from the scroll offset and the editor
            // height. When neither line is found, both offsets are 0 and the range check below
            // returns early.
            DocumentLine? firstDisplayedLine = view.GetDocumentLineByVisualTop(view.ScrollOffset.Y);
            DocumentLine? lastDisplayedLine = view.GetDocumentLineByVisualTop(view.ScrollOffset.Y + m_CTRL_TargetEditor.ActualHeight);
            int iFirstTargetOffset = firstDisplayedLine?.Offset ?? 0;
            int iLastTargetOffset = lastDisplayedLine?.EndOffset ?? 0;
            // The phase flips even when nothing is visible, so blink markers scrolled into view
            // later still alternate.
            m_ColorizeLineProp.IsBlinkOn = !m_ColorizeLineProp.IsBlinkOn;
            if (iFirstTargetOffset >= iLastTargetOffset)
            {
                return;
            }

            m_CTRL_TargetEditor.Document.BeginUpdate();
            {
                IChTextMarker mkr;
                for (int i = 0; i < m_LIST_BlinkMarkers.Count; ++i)
                {
                    mkr = m_LIST_BlinkMarkers[i];
                    if (mkr.Length > 0)
                    {
                        // Markers outside the visible offsets are skipped but kept, because they
                        // may scroll back into view.
                        if (mkr.EndOffset <= iFirstTargetOffset || mkr.StartOffset >= iLastTargetOffset)
                        {
                            continue;
                        }
                        view.Redraw(mkr.StartOffset, mkr.Length, DispatcherPriority.Normal);
                        if (bAllMarkersAreVisible)
                        {
                            bAllMarkersAreVisible = false;
                        }
                    }
                    else
                    {
                        // A marker with no text left is dropped. The index steps back so that the
                        // element moved into its slot is not skipped.
                        m_LIST_BlinkMarkers.RemoveAt(i--);
                    }
                }
            }
            m_CTRL_TargetEditor.Document.EndUpdate();

            // The timer stops when no blink marker was on screen. ColorizeLine starts it again
            // once a line containing a blink marker is drawn.
            if (bAllMarkersAreVisible)
            {
                BlinkTimer_STOP();
            }
        }

        /// <summary>
        /// Adding flags edits the current marker in place unless it is null or already covers text
        /// without those flags. In that case a new marker takes over, so text that is already
        /// styled keeps its look. A zero flag set is ignored.
        /// </summary>
        public void SetAttribute(EnumTextAttribute enAttr)
        {
            if ((ushort)enAttr == 0)
            {
                return;
            }

            if (m_mkrCurrent == null || m_mkrCurrent.IsAttributeLocked(enAttr))
            {
                ReplaceCurrentMarker(enAttr);
                return;
            }
            // A marker is added to the blink list only when it gains Blink for the first time,
            // which keeps the list free of duplicate entries.
            if (enAttr.HasFlag(EnumTextAttribute.Blink) && !m_mkrCurrent.HasAttribute(EnumTextAttribute.Blink))
            {
                m_LIST_BlinkMarkers.Add(m_mkrCurrent);
                BlinkTimer_START();
            }
            m_mkrCurrent.SetAttribute(enAttr);

            return;
        }

        /// <summary>
        /// A new current marker is needed when there is none, or when the current one already
        /// covers text with a different color. Otherwise the color is set on the current marker
        /// directly.
        /// </summary>
        public void SetForeground(Color clNew)
        {
            if (m_mkrCurrent == null || m_mkrCurrent.IsForegroundLocked(clNew))
            {
                ReplaceCurrentMarker(iStartOffset: 0, iEndOffset: 0);
            }
            m_mkrCurrent!.SetForeground(clNew);

            return;
        }

        public void SetForeground(EnumColor enNewColor)
        {
            if (m_mkrCurrent == null || m_mkrCurrent.IsForegroundLocked(enNewColor))
            {
                ReplaceCurrentMarker(iStartOffset: 0, iEndOffset: 0);
            }
            m_mkrCurrent!.SetForeground(enNewColor);

            return;
        }

        /// <summary>
        /// Indices outside 0-255 are ignored. Valid ones are converted to an RGB color through the
        /// map, so the marker stores an RGB color rather than an index color.
        /// </summary>
        public void SetForegroundWithColorIndex256(int iColorIndex)
        {
            if (iColorIndex < 0 || iColorIndex > 255)
            {
                return;
            }
            SetForeground(m_ColorMap.GetAsColor256((byte)iColorIndex));
        }

        public void SetBackground(Color clNew)
        {
            if (m_mkrCurrent == null || m_mkrCurrent.IsBackgroundLocked(clNew))
            {
                ReplaceCurrentMarker(iStartOffset: 0, iEndOffset: 0);
            }
            m_mkrCurrent!.SetBackground(clNew);

            return;
        }

        public void SetBackground(EnumColor enNewColor)
        {
            if (m_mkrCurrent == null || m_mkrCurrent.IsBackgroundLocked(enNewColor))
            {
                ReplaceCurrentMarker(iStartOffset: 0, iEndOffset: 0);
            }
            m_mkrCurrent!.SetBackground(enNewColor);

            return;
        }

        public void SetBackgroundWithColorIndex256(int iColorIndex)
        {
            if (iColorIndex < 0 || iColorIndex > 255)
            {
                return;
            }
            SetBackground(m_ColorMap.GetAsColor256((byte)iColorIndex));
        }

        /// <summary>
        /// Nothing happens when none of the flags are set. A marker that already covers text is
        /// replaced first, so the cleared flags affect only later text.
        /// </summary>
        public void ClearAttribute(EnumTextAttribute enAttr)
        {
            if (m_mkrCurrent == null || (m_mkrCurrent.Attribute & enAttr) == 0)
            {
                return;
            }
            if (m_mkrCurrent.Length > 0)
            {
                ReplaceCurrentMarker(0, 0);
            }
            m_mkrCurrent.ClearAttribute(enAttr);
        }

        /// <summary>
        /// Drops the current marker. An empty marker is also taken out of the collection, while one
        /// that covers text stays to keep its styling.
        /// </summary>
        public void RemoveAttribute()
        {
            if (m_mkrCurrent != null && m_mkrCurrent.Length == 0)
            {
                m_COLL_Markers.Remove(m_mkrCurrent);
            }
            m_mkrCurrent = null;
        }

        /// <summary>
        /// With no current marker, reports no flags and the map's base colors.
        /// </summary>
        public EnumTextAttribute GetCurrentTextAttributes(out Color clForeground, out Color clBackground)
        {
            if (m_mkrCurrent == null)
            {
                clForeground = m_ColorMap.BaseForeground;
                clBackground = m_ColorMap.BaseBackground;
                return EnumTextAttribute.None;
            }
            return m_mkrCurrent.GetRawAttributes(out clForeground, out clBackground);
        }

        /// <summary>
        /// Restores a state read by GetCurrentTextAttributes. An empty flag set drops the current
        /// marker when it has flags or text, and leaves an empty marker without flags as current.
        /// Any other flag set puts the raw values onto the current marker while it is still empty,
        /// or onto a fresh empty marker otherwise.
        /// </summary>
        public void SetCurrentTextAttributes(EnumTextAttribute enTextAttribute, Color clForeground, Color clBackground)
        {
            if ((ushort)enTextAttribute == 0)
            {
                if (m_mkrCurrent != null)
                {
                    if ((ushort)m_mkrCurrent.Attribute != 0 || m_mkrCurrent.Length > 0)
                    {
                        m_mkrCurrent = null;
                    }
                }
                return;
            }

            if (m_mkrCurrent == null || m_mkrCurrent.Length > 0)
            {
                ReplaceCurrentMarker(0, 0);
            }
            m_mkrCurrent.SetRawAttributes(enTextAttribute, clForeground, clBackground);
        }

        /// <summary>
        /// Marks the written range iStartOffset to iEndOffset with the current styling and redraws
        /// it. An empty or inverted range is ignored.
        /// </summary>
        public void Apply(int iStartOffset, int iEndOffset, bool bNoTextAttributes = false)
        {
            if (iStartOffset >= iEndOffset)
            {
                return;
            }
            
            // When another marker was trimmed or split, the range joins the current marker if it
            // can. Otherwise it gets a new marker that copies the current styling, or default
            // styling when there is no current marker.
            if (RemoveIntersectingMarkerRange(iStartOffset, iEndOffset))
            {
                if (m_mkrCurrent == null || !m_mkrCurrent.CombineRange(iStartOffset, iEndOffset))
                {
                    ReplaceCurrentMarker(iStartOffset, iEndOffset);
                }
            }
            else
            {
                // With no current marker and no other marker cut, the text is left without a
                // marker.
                if (m_mkrCurrent == null)
                {
                    return;
                }
                // When the text must carry colors but no style flags, a separate marker covers the
                // range with the style bits cleared. The current marker is left unchanged for
                // later text.
                if (bNoTextAttributes && ((m_mkrCurrent.Attribute & (EnumTextAttribute.Bold | EnumTextAttribute.Dim | EnumTextAttribute.Blink | EnumTextAttribute.Reverse | EnumTextAttribute.Hidden | EnumTextAttribute.Italic | EnumTextAttribute.Underline | EnumTextAttribute.Strikethrough)) != 0))
                {
                    IChTextMarker mkrPlain = IChTextMarker.Create(m_mkrCurrent, iStartOffset, iEndOffset);
                    m_COLL_Markers.Add(mkrPlain);
                    mkrPlain.ClearAttribute(EnumTextAttribute.Bold | EnumTextAttribute.Dim | EnumTextAttribute.Blink | EnumTextAttribute.Reverse | EnumTextAttribute.Hidden | EnumTextAttribute.Italic | EnumTextAttribute.Underline | EnumTextAttribute.Strikethrough);
                    m_CTRL_TargetEditor.TextArea.TextView.Redraw(mkrPlain.StartOffset, mkrPlain.Length, DispatcherPriority.Normal);
                    return;
                }
                else if (!m_mkrCurrent.CombineRange(iStartOffset, iEndOffset))
                {
                    // Example: with the current marker at 0-5, Apply(5,8) extends it to 0-8.
                    // Apply(20,25) cannot be joined, so a new current marker at 20-25 is created.
                    ReplaceCurrentMarker(iStartOffset, iEndOffset);
                }
            }
            m_CTRL_TargetEditor.TextArea.TextView.Redraw(m_mkrCurrent.StartOffset, m_mkrCurrent.Length, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Cuts the range out of every marker that overlaps it, except the current one. Returns
        /// true only when some marker was shortened or split; markers lying wholly inside the range
        /// are emptied and removed without setting the result.
        /// </summary>
        public bool RemoveIntersectingMarkerRange(int iStartOffset, int iEndOffset)
        {
            bool bSplitRange = false;
            foreach (IChTextMarker marker in m_COLL_Markers.FindOverlappingSegments(iStartOffset, iEndOffset - iStartOffset))
            {
                if (marker == m_mkrCurrent)
                {
                    continue;
                }
                if (marker.StartOffset >= iStartOffset)
                {
                    if (marker.EndOffset <= iEndOffset)
                    {
                        marker.EndOffset = marker.StartOffset;
                        m_LIST_MarkersToRemove.Add(marker);
                    }
                    else if (marker.StartOffset < iEndOffset)
                    {
                        // Keeps only the tail past the range: 15-30 cut by 10-20 becomes 20-30.
                        // The length is taken first because moving StartOffset keeps the length.
                        int iNewLength = marker.EndOffset - iEndOffset;
                        marker.StartOffset = iEndOffset;
                        marker.Length = iNewLength;
                        bSplitRange = true;
                    }
                }
                else if (marker.EndOffset <= iEndOffset)
                {
                    if (marker.EndOffset > iStartOffset)
                    {
                        marker.EndOffset = iStartOffset;
                        bSplitRange = true;
                    }
                }
                else
                {
                    // Here the marker spans the whole range. A copy holding the part after the
                    // range is queued first, then the original is cut back to end at the range
                    // start. Example: 10-30 cut by 15-20 leaves 10-15 plus a new 20-30. The copy
                    // must be made before EndOffset changes.
                    if (marker.EndOffset > iEndOffset)
                    {
                        IChTextMarker newMarker = IChTextMarker.Create(marker, iEndOffset, marker.EndOffset);
                        m_LIST_MarkersToAdd.Add(newMarker);
                        bSplitRange = true;
                    }
                    if (marker.StartOffset < iStartOffset)
                    {
                        marker.EndOffset = iStartOffset;
                        bSplitRange = true;
                    }
                }
            }
            // Additions and removals wait until the enumeration of the collection has finished.
            if (m_LIST_MarkersToAdd.Count > 0)
            {
                foreach (IChTextMarker marker in m_LIST_MarkersToAdd)
                {
                    m_COLL_Markers.Add(marker);
                }
                m_LIST_MarkersToAdd.Clear();
            }
            if (m_LIST_MarkersToRemove.Count > 0)
            {
                foreach (IChTextMarker marker in m_LIST_MarkersToRemove) 
                {
                    m_COLL_Markers.Remove(marker);
                }
                m_LIST_MarkersToRemove.Clear();
            }
            return bSplitRange;
        }

        /// <summary>
        /// Moves the markers of a span out of the collection so that Add can restore them
        /// elsewhere. The current marker is detached first, and entries already in SaveToList are
        /// left untouched. Each moved marker's start becomes relative to iStartOffset, clamped at
        /// 0, and its length is kept.
        /// </summary>
        public void RemoveOverlappingMarkers(IList<IChTextMarker> SaveToList, int iStartOffset, int iLength)
        {
            int iMarkerStoreStartIndex = SaveToList.Count;

            if (m_mkrCurrent != null)
            {
                if (m_mkrCurrent.Length == 0)
                {
                    m_COLL_Markers.Remove(m_mkrCurrent);
                }
                m_mkrCurrent = null;
            }
            foreach (IChTextMarker marker in m_COLL_Markers.FindOverlappingSegments(iStartOffset, iLength))
            {
                SaveToList.Add(marker);
            }
            foreach (IChTextMarker marker in SaveToList.Skip(iMarkerStoreStartIndex))
            {
                m_COLL_Markers.Remove(marker);
                // Example: with iStartOffset 100, a marker at 105-110 becomes 5-10, and one at
                // 98-103 becomes 0-5.
                marker.StartOffset -= Math.Min(iStartOffset, marker.StartOffset);
            }
        }

        /// <summary>
        /// Reverses the rebasing done by RemoveOverlappingMarkers. Example: a stored marker at 5-10
        /// added with iStartOffset 200 is placed at 205-210.
        /// </summary>
        public void Add(IEnumerable<IChTextMarker> AddList, int iStartOffset)
        {
            foreach (IChTextMarker marker in AddList)
            {
                marker.StartOffset += iStartOffset;
                m_COLL_Markers.Add(marker);
            }
        }

        /// <summary>
        /// ChangeLinePart calls this for each visual element in a marker's span. Properties that
        /// are unset leave the element's defaults in place.
        /// </summary>
        void UpdateTextProperties(VisualLineElement e)
        {
            if (m_ColorizeLineProp.Foreground != null)
            {
                e.TextRunProperties.SetForegroundBrush(m_ColorizeLineProp.Foreground);
            }
            if (m_ColorizeLineProp.Background != null)
            {
                e.TextRunProperties.SetBackgroundBrush(m_ColorizeLineProp.Background);
            }
            if (m_ColorizeLineProp.FontStyle != null || m_ColorizeLineProp.FontWeight != null)
            {
                // Only the style and weight are replaced, so the editor's font family and stretch
                // stay.
                Typeface oldTypeface = e.TextRunProperties.Typeface;
                e.TextRunProperties.SetTypeface( new Typeface(
                    fontFamily: oldTypeface.FontFamily,
                    style: m_ColorizeLineProp.FontStyle ?? oldTypeface.Style,
                    weight: m_ColorizeLineProp.FontWeight ?? oldTypeface.Weight,
                    stretch: oldTypeface.Stretch));
            }
            if (m_ColorizeLineProp.Underline)
            {
                e.TextRunProperties.SetTextDecorations(TextDecorations.Underline);
            }
            if (m_ColorizeLineProp.Strikethrough)
            {
                e.TextRunProperties.SetTextDecorations(TextDecorations.Strikethrough);
            }
        }

        /// <summary>
        /// Turns one marker into the brushes, font style and decorations used for drawing. It keeps
        /// the current blink phase from one line to the next.
        /// </summary>
        class IChColorizeLineProperties
        {
            IChColorMap m_ColorMap;
            bool m_bIsBlinkOn = false;
            bool m_bUseBoldFontStyle = true;

            public Brush Foreground { get; set; }
            public Brush Background { get; set; }
            public FontWeight? FontWeight { get; set; }
            public FontStyle? FontStyle { get; set; }
            public bool UseBoldFontStyle { get { return m_bUseBoldFontStyle; } set { m_bUseBoldFontStyle = value; } }
            public bool Underline { get; set; }
            public bool Strikethrough { get; set; }
            public bool IsBlinkOn { get { return m_bIsBlinkOn; } set { m_bIsBlinkOn = value; } }

            public IChColorizeLineProperties(IChColorMap ColorMap)
            {
                m_ColorMap = ColorMap;
            }

            /// <summary>
            /// Colors are resolved first, then Reverse swaps them, filling a missing side with the
            /// map's base color. Hidden or Blink then adjust the foreground, and Hidden wins over
            /// Blink.
            /// </summary>
            public void Init(IChTextMarker marker)
            {
                // Alpha of the foreground brush: full for ordinary text, while blinking text
                // switches between nearly full and a much lower value.
                byte iTransparent = 0xFF;
                Color? clForeground = marker.GetForeground(m_ColorMap);
                Color? clBackground = marker.GetBackground(m_ColorMap);
                // Bold changes the weight only when UseBoldFontStyle is enabled. Null keeps the
                // typeface's own weight.
                FontWeight = (m_bUseBoldFontStyle && marker.HasAttribute(EnumTextAttribute.Bold)) ? System.Windows.FontWeights.Bold : null;
                FontStyle = marker.HasAttribute(EnumTextAttribute.Italic) ? System.Windows.FontStyles.Italic : null;

                if (marker.HasAttribute(EnumTextAttribute.Reverse))
                {
                    Color? clTemp = clForeground;
                    clForeground = clBackground ?? m_ColorMap.BaseBackground;
                    clBackground = clTemp ?? m_ColorMap.BaseForeground;
                }
                if (marker.HasAttribute(EnumTextAttribute.Hidden))
                {
                    clForeground = Colors.Transparent;
                }
                else if (marker.HasAttribute(EnumTextAttribute.Blink))
                {
                    iTransparent = m_bIsBlinkOn ? (byte)0xFE : (byte)0x33;
                    if (clForeground == null)
                    {
                        clForeground = m_ColorMap.BaseForeground;
                    }
                }

                // The brushes are frozen so the text runs can share them read-only.
                Foreground = null;
                if (clForeground != null)
                {
                    Foreground = new SolidColorBrush(Color.FromArgb(iTransparent, clForeground.Value.R, clForeground.Value.G, clForeground.Value.B));
                    Foreground.Freeze();
                }
                Background = null;
                if (clBackground != null)
                {
                    Background = new SolidColorBrush(clBackground.Value);
                    Background.Freeze();
                }

                Underline = marker.HasAttribute(EnumTextAttribute.Underline);
                Strikethrough = marker.HasAttribute(EnumTextAttribute.Strikethrough);
            }
        }

        /// <summary>
        /// Runs for each document line the text view builds. For every marker that overlaps the
        /// line, it loads the marker's styling and paints the marker's part of the line, skipping
        /// the selected span.
        /// </summary>
        protected override void ColorizeLine(DocumentLine line)
        {
            if (m_COLL_Markers == null)
            {
                return;
            }
            
            int iStart, iEnd;
            ISegment? selectionArea = m_CTRL_TargetEditor.TextArea.Selection.SurroundingSegment;
            bool bContainsBlink = false;
            int iDocumentLineStartOffset = line.Offset;
            int iDocumentLineEndOffset = line.EndOffset;

            foreach (IChTextMarker marker in m_COLL_Markers.FindOverlappingSegments(iDocumentLineStartOffset, line.Length))
            {
                // These markers cover no text, so they are queued and taken out of the collection
                // after the loop, away from the enumeration.
                if (marker.Length <= 0 && marker != m_mkrCurrent)  // old markers no more used
                {
                    m_LIST_MarkersToRemove.Add(marker);
                    continue;
                }
                m_ColorizeLineProp.Init(marker);
                if (!bContainsBlink && marker.HasAttribute(EnumTextAttribute.Blink))
                {
                    bContainsBlink = true;
                }

                // Clamps the marker to this line, because a marker may span several lines.
                iStart = Math.Max(marker.StartOffset, iDocumentLineStartOffset);
                iEnd = Math.Min(marker.EndOffset, iDocumentLineEndOffset);
                // Paints only the parts before and after the selection. Example: a marker at 10-30
                // with the selection at 15-20 paints 10-15 and 20-30. A selection ending at or
                // after 30 leaves only 10-15 painted.
                if (selectionArea != null)
                {
                    if (selectionArea.Offset > iStart)
                    {
                        ChangeLinePart(iStart, Math.Min(selectionArea.Offset, iEnd), UpdateTextProperties);
                    }
                    if (selectionArea.EndOffset >= iEnd)
                    {
                        continue;
                    }
                    if (iStart < selectionArea.EndOffset)
                    {
                        iStart = selectionArea.EndOffset;
                    }
                }
                ChangeLinePart(iStart, iEnd, UpdateTextProperties);
            }
            // Drawing a line with a blink marker restarts the timer that OnBlinkTimer_Tick stops
            // when no blink marker is visible.
            if (bContainsBlink)
            {
                BlinkTimer_START();
            }
            if (m_LIST_MarkersToRemove.Count > 0)
            {
                for (int i=0; i < m_LIST_MarkersToRemove.Count; ++i)
                {
                    m_COLL_Markers.Remove(m_LIST_MarkersToRemove[i]);
                }
                m_LIST_MarkersToRemove.Clear();
            }
        }
    }
}
