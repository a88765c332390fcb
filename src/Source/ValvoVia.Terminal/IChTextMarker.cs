/*
 * Describes one styled run of terminal text as an AvalonEdit text segment that carries a flag set
 * plus a foreground and a background color. A color is held either as a real RGB value or, for
 * palette colors, as an EnumColor index packed into the alpha byte of an otherwise black Color.
 * The ForegroundIndex/ForegroundRGB and BackgroundIndex/BackgroundRGB flags say which form
 * applies, and the color setters keep only one flag of each pair. The "locked" checks report
 * whether a marker that already covers text would need a new marker to take a changed attribute.
 * The getters turn the stored form into a display color through an IChColorMap.
 */
using ICSharpCode.AvalonEdit.Document;

using System;
using System.Windows;
using System.Windows.Media;

namespace ValvoVia.Terminal
{
    public class IChTextMarker : TextSegment
    {
        /// <summary>
        /// Holds the style bits together with the color-form bits. It starts with no flags, so the
        /// getters ignore the two color fields below until a color setter runs.
        /// </summary>
        EnumTextAttribute m_enAttribute = EnumTextAttribute.None;
        Color m_clForeground = Colors.Lime;
        Color m_clBackground = Colors.Transparent;

        public EnumTextAttribute Attribute
        {
            get { return m_enAttribute; }
        }

        /// <summary>
        /// Builds a fresh zero-length marker with CopyFrom's flags and colors, or the defaults when
        /// CopyFrom is null, plus the extra flags in enAddAttr.
        /// </summary>
        public static IChTextMarker Create(IChTextMarker CopyFrom, EnumTextAttribute enAddAttr)
        {
            IChTextMarker marker = new IChTextMarker();
            marker.CopyAttributes(CopyFrom);
            marker.SetAttribute(enAddAttr);
            return marker;
        }

        /// <summary>
        /// Copies CopyFrom's styling onto a new marker spanning iStartOffset to iEndOffset. With
        /// the default arguments the marker is empty at offset 0.
        /// </summary>
        public static IChTextMarker Create(IChTextMarker CopyFrom, int iStartOffset = 0, int iEndOffset = 0)
        {
            IChTextMarker marker = new IChTextMarker();
            marker.CopyAttributes(CopyFrom);
            marker.StartOffset = iStartOffset;
            marker.EndOffset = iEndOffset;
            return marker;
        }

        public void CopyAttributes(IChTextMarker CopyFrom)
        {
            if (CopyFrom == null)
            {
                return;
            }
            m_enAttribute = CopyFrom.m_enAttribute;
            m_clForeground = CopyFrom.m_clForeground;
            m_clBackground = CopyFrom.m_clBackground;
        }

        public EnumTextAttribute GetRawAttributes(out Color clForeground, out Color clBackground)
        {
            clForeground = m_clForeground;
            clBackground = m_clBackground;
            return m_enAttribute;
        }

        public void SetRawAttributes(EnumTextAttribute enTextAttribute, Color clForeground, Color clBackground)
        {
            m_enAttribute = enTextAttribute;
            m_clForeground = clForeground;
            m_clBackground = clBackground;
        }

        /// <summary>
        /// A marker that covers no text can always be changed in place, so only a non-empty marker
        /// that lacks the flag counts as locked. A marker that already has the flag is not locked.
        /// </summary>
        public bool IsAttributeLocked(EnumTextAttribute enAttr)
        {
            return (Length > 0 && !m_enAttribute.HasFlag(enAttr));
        }

        /// <summary>
        /// Locked when the marker covers text and either holds no index color or holds a different
        /// index in its alpha byte.
        /// </summary>
        public bool IsForegroundLocked(EnumColor enForeground)
        {
            return (Length > 0 && (!m_enAttribute.HasFlag(EnumTextAttribute.ForegroundIndex) || m_clForeground.A != (byte)enForeground));
        }

        public bool IsForegroundLocked(Color clForeground)
        {
            return (Length > 0 && (!m_enAttribute.HasFlag(EnumTextAttribute.ForegroundRGB) || m_clForeground != clForeground));
        }

        public bool IsBackgroundLocked(EnumColor enBackground)
        {
            return (Length > 0 && (!m_enAttribute.HasFlag(EnumTextAttribute.BackgroundIndex) || m_clBackground.A != (byte)enBackground));
        }

        public bool IsBackgroundLocked(Color clBackground)
        {
            return (Length > 0 && (!m_enAttribute.HasFlag(EnumTextAttribute.BackgroundRGB) || m_clBackground != clBackground));
        }

        /// <summary>
        /// Merges the range into this segment when the two overlap or touch; an empty marker simply
        /// takes the range. Example: a marker at 10-20 given 5-12 becomes 5-20, and given 20-25
        /// becomes 10-25, because touching ends count. A range of 21-25 is rejected and the method
        /// returns false.
        /// </summary>
        public bool CombineRange(int iStartOffset, int iEndOffset)
        {
            if (Length <= 0)
            {
                StartOffset = iStartOffset;
                EndOffset = iEndOffset;
            }
            else if (iEndOffset < StartOffset || iStartOffset > EndOffset)
            {
                return false;
            }
            else
            {
                // Assigning StartOffset on a TextSegment moves the segment and keeps its Length,
                // so the new length is computed first to hold the old end in place. Example: 10-20
                // with a new start of 5 gives a length of 10 + 5 = 15.
                if (iStartOffset < StartOffset)
                {
                    int iNewLength = Length + (StartOffset - iStartOffset);
                    StartOffset = iStartOffset;
                    Length = iNewLength;
                }
                if (iEndOffset > EndOffset)
                {
                    EndOffset = iEndOffset;
                }
            }
            return true;
        }

        public void SetAttribute(EnumTextAttribute enAttr)
        {
            m_enAttribute |= enAttr;
        }

        public void ClearAttribute(EnumTextAttribute enAttr)
        {
            // Masks out the given bits through ushort and leaves every other flag as it was.
            m_enAttribute = (EnumTextAttribute)((ushort)m_enAttribute & (ushort)~enAttr);
        }

        public void ResetAttribute()
        {
            m_enAttribute = EnumTextAttribute.None;
        }

        public void SetForeground(Color clForeground)
        {
            m_enAttribute = (m_enAttribute & ~EnumTextAttribute.ForegroundIndex) | EnumTextAttribute.ForegroundRGB;
            m_clForeground = clForeground;
        }

        public void SetForeground(EnumColor enForeground)
        {
            m_enAttribute = (m_enAttribute & ~EnumTextAttribute.ForegroundRGB) | EnumTextAttribute.ForegroundIndex;
            // The index is stored in the alpha byte, and GetForeground and IsForegroundLocked read
            // it back from there.
            m_clForeground = Color.FromArgb((byte)enForeground, 0, 0, 0);
        }

        public void SetBackground(Color clBackground)
        {
            m_enAttribute = (m_enAttribute & ~EnumTextAttribute.BackgroundIndex) | EnumTextAttribute.BackgroundRGB;
            m_clBackground = clBackground;
        }

        public void SetBackground(EnumColor enBackground)
        {
            m_enAttribute = (m_enAttribute & ~EnumTextAttribute.BackgroundRGB) | EnumTextAttribute.BackgroundIndex;
            m_clBackground = Color.FromArgb((byte)enBackground, 0, 0, 0);
        }

        /// <summary>
        /// RGB takes precedence over an index if SetRawAttributes set both flags. With neither
        /// flag, the map's base foreground is used. Every path goes through ColorMap.GetColor along
        /// with the flags.
        /// </summary>
        public Color GetForeground(IChColorMap ColorMap)
        {
            if (m_enAttribute.HasFlag(EnumTextAttribute.ForegroundRGB))
            {
                return ColorMap.GetColor(m_clForeground, m_enAttribute);
            }
            if (m_enAttribute.HasFlag(EnumTextAttribute.ForegroundIndex))
            {
                return ColorMap.GetColor((EnumColor)m_clForeground.A, m_enAttribute);
            }
            return ColorMap.GetColor(ColorMap.BaseForeground, m_enAttribute);
        }

        /// <summary>
        /// Unlike the foreground, an RGB background is returned as stored, without going through
        /// the color map. Null means the marker sets no background of its own.
        /// </summary>
        public Color? GetBackground(IChColorMap ColorMap)
        {
            if (m_enAttribute.HasFlag(EnumTextAttribute.BackgroundRGB))
            {
                return m_clBackground;
            }
            if (m_enAttribute.HasFlag(EnumTextAttribute.BackgroundIndex))
            {
                return ColorMap.GetColor((EnumColor)m_clBackground.A, m_enAttribute);
            }
            return null;
        }

        public bool HasAttribute(EnumTextAttribute enAttr)
        {
            return m_enAttribute.HasFlag(enAttr);
        }
    }
}
