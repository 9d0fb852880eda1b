/*
 * Wraps a borderless ListBox in a UserControl and replaces its native vertical scroll bar with a
 * nested owner-drawn bar docked on the right. Scrolling flows both ways. Moving the custom bar
 * raises ValueChanged, which sets the list's TopIndex. A 50 ms timer polls item count, client
 * height and TopIndex, and pushes any change back into the bar. UpdateScrollBarMetrics derives
 * range, page size and visibility from ItemHeight and viewport height, and records the snapshots
 * the timer compares against.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FinalWord
{
    /// <summary>
    /// From outside, only Items, SelectedIndex, SelectedItem, the colors and a re-raised
    /// SelectedIndexChanged reach the inner list.
    /// </summary>
    public class galvonexListBox : UserControl
    {
        private readonly ListBox _listBox;
        private readonly DarkVScrollBar _scrollBar;
        private readonly Timer _scrollSyncTimer;
        /// <summary>
        /// Snapshots from the last metrics update or timer tick; the timer acts only when the live
        /// list values differ from these.
        /// </summary>
        private int _lastTopIndex;
        private int _lastItemCount;
        private int _lastClientHeight;

        /// <summary>
        /// Win32 identifier for a window's vertical scroll bar, as passed to ShowScrollBar.
        /// </summary>
        private const int SB_VERT = 1;

        /// <summary>
        /// Holds designer components only; the sync timer is created separately and released
        /// through the Disposed handler.
        /// </summary>
        private IContainer components;

        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

        /// <summary>
        /// The color overrides and OnFontChanged check for a null list because they can run before
        /// the list is assigned below.
        /// </summary>
        public galvonexListBox()
        {
            InitializeComponent();

            _listBox = new ListBox();
            _scrollBar = new DarkVScrollBar();

            SuspendLayout();

            _listBox.BorderStyle = BorderStyle.None;
            _listBox.Dock = DockStyle.Fill;
            // With IntegralHeight off, the list fills the docked area exactly and may show a
            // partial last row; UpdateScrollBarMetrics counts only whole rows.
            _listBox.IntegralHeight = false;
            _listBox.BackColor = Color.Black;
            _listBox.ForeColor = Color.Gainsboro;
            _listBox.MouseWheel += ListBox_MouseWheel;
            _listBox.SelectedIndexChanged += ListBox_SelectedIndexChanged;
            // Hiding the native bar needs a window handle, so it is done again once the handle
            // appears.
            _listBox.HandleCreated += ListBox_HandleCreated;

            _scrollBar.Dock = DockStyle.Right;
            _scrollBar.Width = 12;
            _scrollBar.TrackColor = Color.FromArgb(40, 40, 40);
            _scrollBar.ThumbColor = Color.FromArgb(80, 80, 80);
            _scrollBar.ThumbHoverColor = Color.FromArgb(110, 110, 110);
            _scrollBar.ValueChanged += ScrollBar_ValueChanged;

            _scrollSyncTimer = new Timer();
            _scrollSyncTimer.Interval = 50;
            _scrollSyncTimer.Tick += ScrollSyncTimer_Tick;
            // Keeps running until the Disposed handler stops and disposes it.
            _scrollSyncTimer.Start();

            Disposed += galvonexListBox_Disposed;

            // The bar is added after the Fill-docked list, so it sits lower in z-order and is
            // docked first; the list then fills only the space left of it.
            Controls.Add(_listBox);
            Controls.Add(_scrollBar);

            BackColor = Color.Black;
            Resize += galvonexListBox_Resize;

            ResumeLayout(false);
            // Usually runs before a handle exists, so HideNativeScrollBar returns early here and
            // the HandleCreated handler repeats the work.
            UpdateScrollBarMetrics();
        }

        /// <summary>
        /// Returns the inner collection itself; adds and removes made through it reach the custom
        /// bar on the next timer tick, not at once.
        /// </summary>
        public ListBox.ObjectCollection Items
        {
            get { return _listBox.Items; }
        }

        public int SelectedIndex
        {
            get { return _listBox.SelectedIndex; }
            set { _listBox.SelectedIndex = value; }
        }

        public object SelectedItem
        {
            get { return _listBox.SelectedItem; }
        }

        public Color ScrollBarTrackColor
        {
            get { return _scrollBar.TrackColor; }
            set { _scrollBar.TrackColor = value; }
        }

        public Color ScrollBarThumbColor
        {
            get { return _scrollBar.ThumbColor; }
            set { _scrollBar.ThumbColor = value; }
        }

        public Color ScrollBarThumbHoverColor
        {
            get { return _scrollBar.ThumbHoverColor; }
            set { _scrollBar.ThumbHoverColor = value; }
        }

        public override Color BackColor
        {
            get { return base.BackColor; }
            set
            {
                base.BackColor = value;
                // _listBox is null until the constructor assigns it, so a color set earlier only
                // reaches the UserControl.
                if (_listBox != null)
                {
                    _listBox.BackColor = value;
                }
            }
        }

        public override Color ForeColor
        {
            get { return base.ForeColor; }
            set
            {
                base.ForeColor = value;
                if (_listBox != null)
                {
                    _listBox.ForeColor = value;
                }
            }
        }

        /// <summary>
        /// Raised with the wrapper, not the inner list, as sender.
        /// </summary>
        public event EventHandler SelectedIndexChanged;

        /// <summary>
        /// The font is copied to the list and metrics are redone, because ItemHeight, and with it
        /// the count of whole visible rows, follows the font.
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);

            if (_listBox != null)
            {
                _listBox.Font = Font;
                UpdateScrollBarMetrics();
            }
        }

        private void ListBox_HandleCreated(object sender, EventArgs e)
        {
            HideNativeScrollBar();
            UpdateScrollBarMetrics();
        }

        private void ListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (SelectedIndexChanged != null)
            {
                SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resizing changes how many rows fit, so Maximum and LargeChange are recomputed.
        /// </summary>
        private void galvonexListBox_Resize(object sender, EventArgs e)
        {
            HideNativeScrollBar();
            UpdateScrollBarMetrics();
        }

        /// <summary>
        /// Stops and unhooks the timer so no later tick touches the list; the timer is not in
        /// components, so Dispose(bool) would not release it.
        /// </summary>
        private void galvonexListBox_Disposed(object sender, EventArgs e)
        {
            if (_scrollSyncTimer != null)
            {
                _scrollSyncTimer.Stop();
                _scrollSyncTimer.Tick -= ScrollSyncTimer_Tick;
                _scrollSyncTimer.Dispose();
            }
        }

        /// <summary>
        /// Only the sign of Delta is used, so every wheel event moves exactly wheelStep rows.
        /// Example: three lines per notch and TopIndex 10 give 7 for Delta +120 and 13 for -120,
        /// clamped to 0..Maximum. While the bar is hidden because all rows fit, the event is left
        /// to the native list. The bar catches up on the next timer tick, since SetTopIndex changes
        /// only the list.
        /// </summary>
        private void ListBox_MouseWheel(object sender, MouseEventArgs e)
        {
            if (!_scrollBar.Visible)
            {
                return;
            }

            int wheelStep = SystemInformation.MouseWheelScrollLines;
            if (wheelStep <= 0)
            {
                // A zero or negative system setting falls back to three rows.
                wheelStep = 3;
            }

            int direction = e.Delta > 0 ? -wheelStep : wheelStep;
            int newTopIndex = Clamp(_listBox.TopIndex + direction, _scrollBar.Minimum, _scrollBar.Maximum);
            SetTopIndex(newTopIndex);
            // Marked handled, the native list does not scroll the same notch again.
            if (e is HandledMouseEventArgs handled)
            {
                handled.Handled = true;
            }
        }

        /// <summary>
        /// Polling covers changes the wrapper subscribes to nothing for: items added through Items,
        /// size changes and scrolling the list does itself. A metrics update also refreshes
        /// _lastTopIndex, so the second check then fires only if TopIndex moved again.
        /// </summary>
        private void ScrollSyncTimer_Tick(object sender, EventArgs e)
        {
            if (_listBox.IsDisposed || IsDisposed || Disposing)
            {
                return;
            }

            bool itemCountChanged = _lastItemCount != _listBox.Items.Count;
            bool viewportSizeChanged = _lastClientHeight != _listBox.ClientSize.Height;

            if (itemCountChanged || viewportSizeChanged)
            {
                _lastItemCount = _listBox.Items.Count;
                _lastClientHeight = _listBox.ClientSize.Height;
                UpdateScrollBarMetrics();
            }

            if (_lastTopIndex != _listBox.TopIndex)
            {
                _lastTopIndex = _listBox.TopIndex;
                SyncScrollBarToListBox();
            }
        }

        /// <summary>
        /// Setting Value raises ValueChanged, which calls SetTopIndex with the same value and so
        /// changes nothing, ending the round trip. If TopIndex is beyond Maximum and the bar is not
        /// already there, the clamped value fed back through ValueChanged moves the list up to
        /// Maximum.
        /// </summary>
        private void SyncScrollBarToListBox()
        {
            if (_scrollBar.Value != _listBox.TopIndex)
            {
                _scrollBar.Value = Clamp(_listBox.TopIndex, _scrollBar.Minimum, _scrollBar.Maximum);
            }

            HideNativeScrollBar();
        }

        /// <summary>
        /// Thumb drags, page clicks and metric updates that change Value all arrive here and scroll
        /// the list.
        /// </summary>
        private void ScrollBar_ValueChanged(object sender, EventArgs e)
        {
            SetTopIndex(_scrollBar.Value);
        }

        /// <summary>
        /// An empty list is skipped because no row can be put at the top. Otherwise the target is
        /// clamped to 0..Count-1, e.g. 99 on a 20-item list becomes 19.
        /// </summary>
        private void SetTopIndex(int value)
        {
            if (_listBox.Items.Count == 0)
            {
                return;
            }

            int clamped = Clamp(value, 0, Math.Max(0, _listBox.Items.Count - 1));
            if (_listBox.TopIndex != clamped)
            {
                _listBox.TopIndex = clamped;
            }
        }

        /// <summary>
        /// Example: 50 items of height 16 in a 200-pixel viewport give visibleItems 12 (200 / 16
        /// truncated), Maximum 38 and LargeChange 12, and the bar is shown. With 10 items, Maximum
        /// is 0 and the bar is hidden. ItemHeight is floored at 1 so the division is safe, and
        /// visibleItems is floored at 1 so LargeChange stays positive.
        /// </summary>
        private void UpdateScrollBarMetrics()
        {
            if (_listBox == null)
            {
                return;
            }

            int itemCount = _listBox.Items.Count;
            int itemHeight = Math.Max(1, _listBox.ItemHeight);
            int visibleItems = Math.Max(1, _listBox.ClientSize.Height / itemHeight);
            int maximum = Math.Max(0, itemCount - visibleItems);

            // Setting Minimum and Maximum re-clamps the bar's Value, which can raise ValueChanged
            // and scroll the list before the rest of this method runs.
            _scrollBar.Minimum = 0;
            _scrollBar.Maximum = maximum;
            _scrollBar.LargeChange = visibleItems;
            _scrollBar.Visible = maximum > 0;

            int clampedTopIndex = Clamp(_listBox.TopIndex, 0, maximum);
            // TopIndex is written only for a non-empty list whose top row lies beyond the new
            // Maximum, such as after items were removed.
            if (_listBox.TopIndex != clampedTopIndex && itemCount > 0)
            {
                _listBox.TopIndex = clampedTopIndex;
            }

            // Recording the snapshots here keeps the next timer tick from repeating this work.
            _lastTopIndex = _listBox.TopIndex;
            _lastItemCount = itemCount;
            _lastClientHeight = _listBox.ClientSize.Height;
            // The list already sits at clampedTopIndex, so any ValueChanged raised here finds
            // nothing to move.
            _scrollBar.Value = clampedTopIndex;
            HideNativeScrollBar();
        }

        /// <summary>
        /// The IsHandleCreated check keeps the Handle property from creating a window early just to
        /// hide a bar.
        /// </summary>
        private void HideNativeScrollBar()
        {
            if (_listBox == null || !_listBox.IsHandleCreated)
            {
                return;
            }

            ShowScrollBar(_listBox.Handle, SB_VERT, false);
        }

        /// <summary>
        /// Every caller passes min no greater than max, since the bar keeps Maximum at or above
        /// Minimum and the other bounds are floored at 0.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// Releases only the designer container; the timer is handled by the Disposed handler,
        /// which fires during base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The 800x450 size holds only until a parent sizes or docks the control.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "galvonexListBox";
        }

        /// <summary>
        /// Owner-drawn vertical bar whose Value runs from Minimum to Maximum, where Maximum is the
        /// highest top position rather than a row count and LargeChange is the page size. The thumb
        /// rectangle is computed in OnPaint and cached for hit-testing by the mouse handlers.
        /// Before the first paint it is empty, so a left click below its top edge pages down.
        /// </summary>
        private sealed class DarkVScrollBar : Control
        {
            private int _minimum;
            private int _maximum;
            private int _value;
            private int _largeChange = 1;
            private bool _isDragging;
            private int _dragOffsetY;
            private Rectangle _thumbBounds;
            private bool _isHoveringThumb;

            public DarkVScrollBar()
            {
                // Double-buffered user painting draws the whole bar in OnPaint, and ResizeRedraw
                // repaints the thumb when the height changes.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Width = 12;
                TrackColor = Color.FromArgb(40, 40, 40);
                ThumbColor = Color.FromArgb(80, 80, 80);
                ThumbHoverColor = Color.FromArgb(110, 110, 110);
            }

            /// <summary>
            /// Raising Minimum drags Maximum up with it; reassigning Value re-clamps it and raises
            /// ValueChanged if it moved.
            /// </summary>
            public int Minimum
            {
                get { return _minimum; }
                set
                {
                    _minimum = value;
                    if (_maximum < _minimum)
                    {
                        _maximum = _minimum;
                    }

                    Value = _value;
                    Invalidate();
                }
            }

            public int Maximum
            {
                get { return _maximum; }
                set
                {
                    // Maximum never falls below Minimum; e.g. Minimum 5 and a requested 2 store 5.
                    _maximum = Math.Max(value, _minimum);
                    Value = _value;
                    Invalidate();
                }
            }

            public int Value
            {
                get { return _value; }
                set
                {
                    // An assignment that clamps to the current value returns early and raises no
                    // event.
                    int clamped = Math.Max(_minimum, Math.Min(_maximum, value));
                    if (_value == clamped)
                    {
                        return;
                    }

                    _value = clamped;
                    Invalidate();

                    if (ValueChanged != null)
                    {
                        ValueChanged(this, EventArgs.Empty);
                    }
                }
            }

            public int LargeChange
            {
                get { return _largeChange; }
                set
                {
                    // At least 1, so page clicks always move and GetThumbBounds never gets an
                    // empty page.
                    _largeChange = Math.Max(1, value);
                    Invalidate();
                }
            }

            /// <summary>
            /// Setting a color does not invalidate, so the change shows at the next repaint.
            /// </summary>
            public Color TrackColor { get; set; }
            public Color ThumbColor { get; set; }
            public Color ThumbHoverColor { get; set; }

            public event EventHandler ValueChanged;

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                Rectangle track = ClientRectangle;
                using (SolidBrush trackBrush = new SolidBrush(TrackColor))
                {
                    e.Graphics.FillRectangle(trackBrush, track);
                }

                _thumbBounds = GetThumbBounds(track);

                using (SolidBrush thumbBrush = new SolidBrush(_isHoveringThumb || _isDragging ? ThumbHoverColor : ThumbColor))
                {
                    e.Graphics.FillRectangle(thumbBrush, _thumbBounds);
                }
            }

            /// <summary>
            /// A left click on the thumb starts a drag. It stores where in the thumb the click
            /// landed and captures the mouse, so moves outside the bar still arrive. A click above
            /// or below the thumb pages by LargeChange.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);

                if (e.Button != MouseButtons.Left)
                {
                    return;
                }

                if (_thumbBounds.Contains(e.Location))
                {
                    _isDragging = true;
                    _dragOffsetY = e.Y - _thumbBounds.Top;
                    Capture = true;
                    return;
                }

                if (e.Y < _thumbBounds.Top)
                {
                    Value -= _largeChange;
                }
                else if (e.Y > _thumbBounds.Bottom)
                {
                    Value += _largeChange;
                }
            }

            /// <summary>
            /// Example: a 200-pixel track with a 48-pixel thumb gives a travel of 152. Dragging the
            /// thumb top to 76 gives ratio 0.5, so with range 0..38 Value becomes 19. The thumb top
            /// is clamped inside the track, which keeps the ratio between 0 and 1.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);

                bool hovering = _thumbBounds.Contains(e.Location);
                if (_isHoveringThumb != hovering)
                {
                    _isHoveringThumb = hovering;
                    Invalidate();
                }

                if (!_isDragging)
                {
                    return;
                }

                Rectangle track = ClientRectangle;
                int thumbHeight = _thumbBounds.Height;
                int travel = Math.Max(1, track.Height - thumbHeight);
                int newThumbTop = Math.Max(track.Top, Math.Min(track.Bottom - thumbHeight, e.Y - _dragOffsetY));
                float ratio = (float)(newThumbTop - track.Top) / travel;
                Value = _minimum + (int)Math.Round(ratio * (_maximum - _minimum));
            }

            /// <summary>
            /// Ending the drag repaints, so the thumb drops back to the plain or hover color.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);

                if (e.Button == MouseButtons.Left)
                {
                    _isDragging = false;
                    Capture = false;
                    Invalidate();
                }
            }

            /// <summary>
            /// Hover is cleared on leave, but a thumb being dragged still paints in the hover color
            /// through _isDragging.
            /// </summary>
            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);

                if (_isHoveringThumb)
                {
                    _isHoveringThumb = false;
                    Invalidate();
                }
            }

            /// <summary>
            /// Thumb height is the page's share of the whole range, at least 18 pixels and at most
            /// the track height. Example: range 0..38 with LargeChange 12 gives 50 virtual rows, so
            /// a 200-pixel track gets a 48-pixel thumb, and Value 19 puts its top at 0.5 * 152 =
            /// 76. Denominators are floored at 1, so a zero range leaves the thumb at the top.
            /// </summary>
            private Rectangle GetThumbBounds(Rectangle track)
            {
                int trackHeight = Math.Max(1, track.Height);
                int virtualItems = Math.Max(1, (_maximum - _minimum) + _largeChange);
                int thumbHeight = Math.Max(18, (int)Math.Round(trackHeight * ((float)_largeChange / virtualItems)));
                thumbHeight = Math.Min(trackHeight, thumbHeight);
                int travel = Math.Max(1, trackHeight - thumbHeight);
                float denominator = Math.Max(1, _maximum - _minimum);
                float ratio = (_value - _minimum) / denominator;
                int top = track.Top + (int)Math.Round(ratio * travel);
                return new Rectangle(track.Left, top, Math.Max(1, track.Width), thumbHeight);
            }
        }
    }
}
