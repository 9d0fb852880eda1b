/*
 * Wraps a borderless multiline TextBox with its own scroll bars off and draws a nested dark
 * vertical bar on the right, measured in text lines. Line positions come from Win32 edit messages.
 * EM_GETFIRSTVISIBLELINE reads the top visible line, and EM_LINESCROLL scrolls by a line delta
 * when the bar moves. UpdateScrollBarMetrics sets the bar's range from total and visible line
 * counts on text changes, AppendText, Clear, resize, font change and handle creation. A 50 ms
 * timer catches scrolling the box does on its own and moves the bar to match.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FinalWord
{
    /// <summary>
    /// Only the text, read-only state, Multiline, the colors, AppendText and Clear reach the inner
    /// box from outside.
    /// </summary>
    public class galvonexTextBox : UserControl
    {
        private readonly TextBox _textBox;
        private readonly DarkVScrollBar _scrollBar;
        private readonly Timer _scrollSyncTimer;
        /// <summary>
        /// Snapshots the timer compares live values against; UpdateScrollBarMetrics and
        /// ScrollBar_ValueChanged refresh them.
        /// </summary>
        private int _lastFirstVisibleLine;
        private int _lastLineCount;
        private int _lastClientHeight;

        private const int SB_VERT = 1;
        /// <summary>
        /// Win32 edit-control messages: the first returns the zero-based top visible line, and the
        /// second scrolls by lParam lines vertically and wParam characters horizontally.
        /// </summary>
        private const int EM_GETFIRSTVISIBLELINE = 0x00CE;
        private const int EM_LINESCROLL = 0x00B6;

        private IContainer components;

        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public galvonexTextBox()
        {
            InitializeComponent();

            _textBox = new TextBox();
            _scrollBar = new DarkVScrollBar();

            SuspendLayout();

            _textBox.BorderStyle = BorderStyle.None;
            _textBox.Dock = DockStyle.Fill;
            _textBox.Multiline = true;
            // The wrapper's bar is meant to be the only vertical bar; ShowScrollBar also hides the
            // native one whenever the handle exists.
            _textBox.ScrollBars = ScrollBars.None;
            _textBox.BackColor = Color.Black;
            _textBox.ForeColor = Color.Gainsboro;
            _textBox.HandleCreated += TextBox_HandleCreated;
            // TextChanged makes metrics follow edits at once rather than on the next tick.
            _textBox.TextChanged += TextBox_TextChanged;

            _scrollBar.Dock = DockStyle.Right;
            _scrollBar.Width = 12;
            _scrollBar.TrackColor = Color.FromArgb(40, 40, 40);
            _scrollBar.ThumbColor = Color.FromArgb(80, 80, 80);
            _scrollBar.ThumbHoverColor = Color.FromArgb(110, 110, 110);
            _scrollBar.ValueChanged += ScrollBar_ValueChanged;

            _scrollSyncTimer = new Timer();
            _scrollSyncTimer.Interval = 50;
            _scrollSyncTimer.Tick += ScrollSyncTimer_Tick;
            _scrollSyncTimer.Start();

            // Added after the Fill-docked box, the bar is docked first, so the box takes only the
            // width left beside it.
            Controls.Add(_textBox);
            Controls.Add(_scrollBar);

            BackColor = Color.Black;
            Resize += galvonexTextBox_Resize;
            Disposed += galvonexTextBox_Disposed;

            ResumeLayout(false);
            // UpdateScrollBarMetrics needs a handle, so this call does nothing until the inner box
            // has one; TextBox_HandleCreated repeats it.
            UpdateScrollBarMetrics();
        }

        /// <summary>
        /// Reads and writes the inner box, so setting it raises the inner TextChanged and refreshes
        /// the metrics.
        /// </summary>
        public override string Text
        {
            get { return _textBox.Text; }
            set { _textBox.Text = value; }
        }

        public bool ReadOnly
        {
            get { return _textBox.ReadOnly; }
            set { _textBox.ReadOnly = value; }
        }

        public int TextLength
        {
            get { return _textBox.TextLength; }
        }

        /// <summary>
        /// Metrics are refreshed after the switch because the line counts are read from the box in
        /// its new mode.
        /// </summary>
        public bool Multiline
        {
            get { return _textBox.Multiline; }
            set
            {
                _textBox.Multiline = value;
                UpdateScrollBarMetrics();
            }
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
                // _textBox is null until the constructor assigns it, so an earlier color only
                // reaches the UserControl.
                if (_textBox != null)
                {
                    _textBox.BackColor = value;
                }
            }
        }

        public override Color ForeColor
        {
            get { return base.ForeColor; }
            set
            {
                base.ForeColor = value;
                if (_textBox != null)
                {
                    _textBox.ForeColor = value;
                }
            }
        }

        /// <summary>
        /// The refresh reads the first visible line after the append, so the bar follows wherever
        /// the box scrolled.
        /// </summary>
        public void AppendText(string text)
        {
            _textBox.AppendText(text);
            UpdateScrollBarMetrics();
        }

        /// <summary>
        /// Cleared text counts as one line, so Maximum becomes 0 and the bar is hidden.
        /// </summary>
        public void Clear()
        {
            _textBox.Clear();
            UpdateScrollBarMetrics();
        }

        /// <summary>
        /// Line height, and so the visible line count, depends on the font, so metrics are redone
        /// after copying it.
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);

            if (_textBox != null)
            {
                _textBox.Font = Font;
                UpdateScrollBarMetrics();
            }
        }

        /// <summary>
        /// The first point at which UpdateScrollBarMetrics can measure anything, since it returns
        /// early without a handle.
        /// </summary>
        private void TextBox_HandleCreated(object sender, EventArgs e)
        {
            HideNativeScrollBar();
            UpdateScrollBarMetrics();
        }

        private void TextBox_TextChanged(object sender, EventArgs e)
        {
            UpdateScrollBarMetrics();
        }

        /// <summary>
        /// A new height changes how many lines fit, so range and page size are recomputed.
        /// </summary>
        private void galvonexTextBox_Resize(object sender, EventArgs e)
        {
            HideNativeScrollBar();
            UpdateScrollBarMetrics();
        }

        /// <summary>
        /// Stops and unhooks the timer, which components does not own, so no tick reaches a
        /// disposed box.
        /// </summary>
        private void galvonexTextBox_Disposed(object sender, EventArgs e)
        {
            if (_scrollSyncTimer != null)
            {
                _scrollSyncTimer.Stop();
                _scrollSyncTimer.Tick -= ScrollSyncTimer_Tick;
                _scrollSyncTimer.Dispose();
            }
        }

        private void ScrollSyncTimer_Tick(object sender, EventArgs e)
        {
            if (_textBox.IsDisposed || IsDisposed || Disposing)
            {
                return;
            }

            int firstVisibleLine = GetFirstVisibleLine();
            int lineCount = Math.Max(1, _textBox.GetLineFromCharIndex(_textBox.TextLength) + 1);
            int clientHeight = _textBox.ClientSize.Height;

            if (_lastLineCount != lineCount || _lastClientHeight != clientHeight)
            {
                _lastLineCount = lineCount;
                _lastClientHeight = clientHeight;
                UpdateScrollBarMetrics();
                // Re-read because setting the bar's Value in the update can scroll the text
                // through ScrollBar_ValueChanged.
                firstVisibleLine = GetFirstVisibleLine();
            }

            if (_lastFirstVisibleLine != firstVisibleLine)
            {
                _lastFirstVisibleLine = firstVisibleLine;
                SyncScrollBarToTextBox(firstVisibleLine);
            }
        }

        /// <summary>
        /// Setting Value raises ValueChanged, where the delta is zero unless the line was clamped;
        /// in that case the text scrolls back to Maximum.
        /// </summary>
        private void SyncScrollBarToTextBox(int firstVisibleLine)
        {
            int clampedValue = Clamp(firstVisibleLine, _scrollBar.Minimum, _scrollBar.Maximum);
            if (_scrollBar.Value != clampedValue)
            {
                _scrollBar.Value = clampedValue;
            }

            HideNativeScrollBar();
        }

        private void ScrollBar_ValueChanged(object sender, EventArgs e)
        {
            int firstVisibleLine = GetFirstVisibleLine();
            int lineDelta = Clamp(_scrollBar.Value, _scrollBar.Minimum, _scrollBar.Maximum) - firstVisibleLine;
            if (lineDelta != 0)
            {
                SendMessage(_textBox.Handle, EM_LINESCROLL, IntPtr.Zero, (IntPtr)lineDelta);
                _lastFirstVisibleLine = GetFirstVisibleLine();
            }
        }

        /// <summary>
        /// Example: 40 lines in a box showing 13 give Maximum 27 and LargeChange 13; 5 lines in the
        /// same box give Maximum 0 and hide the bar. Returns early without a handle because every
        /// measurement here is a window message.
        /// </summary>
        private void UpdateScrollBarMetrics()
        {
            if (_textBox == null || !_textBox.IsHandleCreated)
            {
                return;
            }

            int totalLines = Math.Max(1, _textBox.GetLineFromCharIndex(_textBox.TextLength) + 1);
            int visibleLines = GetVisibleLineCount();
            int maximum = Math.Max(0, totalLines - visibleLines);

            _scrollBar.Minimum = 0;
            _scrollBar.Maximum = maximum;
            _scrollBar.LargeChange = visibleLines;
            _scrollBar.Visible = maximum > 0;

            // If the top line lies past the new Maximum, setting Value can raise ValueChanged,
            // whose negative delta scrolls the text back up.
            int firstVisibleLine = Clamp(GetFirstVisibleLine(), 0, maximum);
            _scrollBar.Value = firstVisibleLine;
            _lastFirstVisibleLine = firstVisibleLine;
            _lastLineCount = totalLines;
            _lastClientHeight = _textBox.ClientSize.Height;
            HideNativeScrollBar();
        }

        /// <summary>
        /// Empty text has no characters to locate, so the count is client height over font height,
        /// e.g. 200 / 15 gives 13. Otherwise, points just inside the top and bottom edges are
        /// mapped to characters and the lines between them are counted. When the text ends above
        /// the bottom edge, the bottom point maps to the last character, so short text yields as
        /// many visible lines as it has.
        /// </summary>
        private int GetVisibleLineCount()
        {
            if (_textBox.TextLength == 0)
            {
                return Math.Max(1, _textBox.ClientSize.Height / Math.Max(1, _textBox.Font.Height));
            }

            int top = _textBox.GetCharIndexFromPosition(new Point(1, 1));
            int bottomY = Math.Max(1, _textBox.ClientSize.Height - 2);
            int bottom = _textBox.GetCharIndexFromPosition(new Point(1, bottomY));
            int firstLine = _textBox.GetLineFromCharIndex(top);
            int lastLine = _textBox.GetLineFromCharIndex(bottom);
            return Math.Max(1, (lastLine - firstLine) + 1);
        }

        /// <summary>
        /// The message's IntPtr result is cast to int; reading Handle creates the window if it does
        /// not exist yet.
        /// </summary>
        private int GetFirstVisibleLine()
        {
            return (int)SendMessage(_textBox.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Guarded so hiding the bar never forces the inner box to create its window.
        /// </summary>
        private void HideNativeScrollBar()
        {
            if (_textBox == null || !_textBox.IsHandleCreated)
            {
                return;
            }

            ShowScrollBar(_textBox.Handle, SB_VERT, false);
        }

        /// <summary>
        /// Callers pass bounds from the bar, whose Maximum is kept at or above Minimum, so min
        /// never exceeds max.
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
        /// Only the designer container is released here; the timer goes through the Disposed
        /// handler raised by base.Dispose.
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
        /// AutoScaleMode.None means the wrapper is not rescaled when fonts or DPI change.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.None;
        }

        /// <summary>
        /// Owner-drawn bar in line units. Value runs from Minimum to Maximum, the highest possible
        /// top line, and LargeChange is the number of lines in a page. Mouse handlers hit-test
        /// against the thumb rectangle cached by the last paint.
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
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Width = 12;
                TrackColor = Color.FromArgb(40, 40, 40);
                ThumbColor = Color.FromArgb(80, 80, 80);
                ThumbHoverColor = Color.FromArgb(110, 110, 110);
            }

            /// <summary>
            /// Raising Minimum lifts Maximum to match, then reassigns Value so it is re-clamped.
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
                    // Requests below Minimum are stored as Minimum.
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
                    // ValueChanged fires only when the clamped result differs from the stored
                    // value, which stops echo loops with the text box.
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
                    // Floored at 1 so page clicks always move at least one line.
                    _largeChange = Math.Max(1, value);
                    Invalidate();
                }
            }

            /// <summary>
            /// Color changes do not invalidate; they appear at the next repaint.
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
            /// A left press on the thumb starts a captured drag, remembering the grab offset; a
            /// press above or below the thumb moves one page up or down.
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
            /// Maps the thumb's clamped top to a fraction of its travel. Example: travel 152 and a
            /// thumb top of 38 give ratio 0.25, and with range 0..27 Value becomes round(6.75) = 7.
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
            /// Releasing the left button ends the drag and repaints the thumb in its normal color.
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
            /// During a drag, _isDragging still selects the hover color after leave.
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
            /// Thumb height is the page's fraction of all lines, kept between 18 pixels and the
            /// track height. Example: range 0..27 with a 13-line page gives 40 virtual lines, so a
            /// 200-pixel track gets a 65-pixel thumb with 135 pixels of travel, and Value 27 puts
            /// its top at 135. A zero range divides by 1 and keeps the thumb at the top.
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
