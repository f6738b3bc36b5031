using System;
using System.Drawing;
using System.Windows.Forms;

namespace FendeFen
{
    /// <summary>
    /// A ListBox whose items wrap instead of running off the right edge.
    /// Each item is measured with TextRenderer at the list's real width and
    /// given the height its wrapped text needs, up to a fixed number of lines.
    /// </summary>
    public class FendeFenWrappingList : ListBox
    {
        /// <summary>
        /// Items taller than six lines are cut to this height and end in an ellipsis when drawn.
        /// </summary>
        const int MaxLines = 6;
        const int PadX = 3;
        const int PadY = 2;

        /// <summary>
        /// Word-wrapped, with no prefix processing so a '&amp;' in an item is drawn
        /// as it is, and no padding because the insets are applied here.
        /// </summary>
        static readonly TextFormatFlags TextLayout = TextFormatFlags.NoPrefix
                                                   | TextFormatFlags.WordBreak
                                                   | TextFormatFlags.NoPadding;

        public FendeFenWrappingList()
        {
            // Variable owner-draw is what makes OnMeasureItem run per item, so each item can get
            // its own height.
            DrawMode = DrawMode.OwnerDrawVariable;
            // Without this the list would shrink itself to whole rows of the first item's height.
            IntegralHeight = false;
        }

        /// <summary>
        /// Text width measured for. Less than ClientSize by the small inset the
        /// lines are drawn with, so a word that just fits the box is not clipped
        /// at the right edge.
        /// </summary>
        int TextWidth
        {
            // PadX on both sides, matching the drawing bounds; the floor of 20 keeps a
            // collapsed or not-yet-laid-out list from measuring at zero or negative width.
            get { return Math.Max(ClientSize.Width - 2 * PadX, 20); }
        }

        string TextOf(int index)
        {
            // Measuring can be asked for an index outside the items, so it yields "" and a null
            // item also measures as an empty line.
            return index >= 0 && index < Items.Count ? (Items[index]?.ToString() ?? "") : "";
        }

        protected override void OnMeasureItem(MeasureItemEventArgs e)
        {
            base.OnMeasureItem(e);
            var size = TextRenderer.MeasureText(e.Graphics, TextOf(e.Index), Font,
                                                new Size(TextWidth, int.MaxValue), TextLayout);
            // Kept at least 1 so MaxLines times it can never be zero.
            int lineHeight = Math.Max(Font.Height, 1);
            int maxHeight  = lineHeight * MaxLines + 2 * PadY;
            // The measured text plus the insets, at least one line high and at
            // most MaxLines lines high.
            int fits = size.Height + 2 * PadY;
            // With Font.Height 15 and three wrapped lines measured at 45: fits is 49, the floor is
            // 19, the cap is 94, so the item is 49 high.
            e.ItemHeight = Math.Min(Math.Max(fits, lineHeight + 2 * PadY), maxHeight);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Index -1 comes when the list is empty; there is no item text to draw.
            if (e.Index < 0) { base.OnDrawItem(e); return; }

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            var back = selected ? SystemColors.Highlight   : BackColor;
            var fore = selected ? SystemColors.HighlightText : ForeColor;

            using (var brush = new SolidBrush(back))
                e.Graphics.FillRectangle(brush, e.Bounds);

            // Text that does not fit the item's height ends in an ellipsis.
            var bounds = new Rectangle(e.Bounds.X + PadX, e.Bounds.Y + PadY,
                                       e.Bounds.Width - 2 * PadX, e.Bounds.Height - 2 * PadY);
            TextRenderer.DrawText(e.Graphics, TextOf(e.Index), Font, bounds, fore,
                                  TextLayout | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RemeasureIfWidthMoved();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            RemeasureIfWidthMoved();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Remeasure();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) Remeasure();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Remeasure();
        }

        /// <summary>
        /// -1 matches no real width, so the first layout always remeasures.
        /// </summary>
        int _measuredFor = -1;

        void RemeasureIfWidthMoved()
        {
            // RefreshItems inside Remeasure raises layout and resize again; the flag stops that
            // recursion, and the width check skips work when only the height moved.
            if (_remeasuring || _measuredFor == ClientSize.Width) return;
            Remeasure();
        }

        bool _remeasuring;

        /// <summary>
        /// Re-measures the items at the list's current width. The list otherwise
        /// measures them only once, at whatever width it had then. The selection
        /// is put back, since refreshing the items resets it.
        /// </summary>
        public void Remeasure()
        {
            // Without a handle there is nothing to remeasure yet; OnHandleCreated calls back here
            // once it exists.
            if (!IsHandleCreated || Items.Count == 0) return;
            // Taken before RefreshItems, which clears the selection.
            int keepAt = SelectedIndex;

            _remeasuring = true;
            try
            {
                // Recorded before refreshing so layout passes raised during the refresh see the
                // width as already handled.
                _measuredFor = ClientSize.Width;
                RefreshItems();
                if (keepAt >= 0 && keepAt < Items.Count && SelectedIndex != keepAt)
                    SelectedIndex = keepAt;
            }
            catch (Exception)
            {
                // Never allowed to break a panel that was being shown a second ago.
            }
            finally
            {
                // Cleared in finally so a failed refresh cannot leave the list ignoring every
                // later resize and selection change.
                _remeasuring = false;
            }
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            // A selection set by the remeasure is not the user's choice, so it
            // raises no event.
            if (_remeasuring) return;
            base.OnSelectedIndexChanged(e);
        }
    }
}
