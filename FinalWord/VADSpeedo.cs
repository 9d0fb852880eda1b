/*
 * A WinForms gauge that shows a 0–100 value in two ways: as short bars laid along an exponential
 * curve, and as an integer readout in the lower-right corner. The curve runs from the top-right
 * corner down to the bottom-left. Bars light from the bottom-left end upward as the value grows.
 * OnPaint sizes the readout area from the configured height and the font, fits the curve in the
 * space above it, then calls DrawMeter and DrawValue. The readout is drawn either as TextRenderer
 * text or as slanted seven-segment digits built from polygons. SetValue lets audio threads post
 * values to the UI thread.
 */
namespace FinalWord
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// Draws a segmented asymptotic VAD meter with a large numeric readout.
    /// </summary>
    [DefaultProperty(nameof(Value))]
    public class VADSpeedo : UserControl
    {
        /// <summary>
        /// Stays within 0–100 through the Value setter, and drives both the lit bar count and the
        /// readout.
        /// </summary>
        private float _value;
        private Color _meterColor = Color.FromArgb(0, 160, 255);
        private Color _inactiveMeterColor = Color.FromArgb(36, 65, 75);
        private int _segmentCount = 33;
        private int _lineWidth = 4;
        private int _lineHeight = 6;
        private int _valueAreaHeight = 32;
        private int _curvePadding = 9;
        private float _curveExponent = 4.9f;
        private float _curveHeightScale = 1f;
        /// <summary>
        /// The curve reaches half its horizontal travel at this percentage of its height. Drawing
        /// uses it as a fraction.
        /// </summary>
        private float _curveHalfRiseY = 17f;
        private int _valueBaselineOffset;
        private bool _useLedDigits = true;
        private int _ledDigitSpacing = 6;
        private int _ledSegmentThickness = 4;
        private float _ledSlant = 0.18f;
        /// <summary>
        /// _valueFont is the font used for drawing and may be replaced through ValueFont.
        /// _ownValueFont keeps the constructor's font so Dispose can release it; a font assigned by
        /// a caller is not disposed here.
        /// </summary>
        private Font _valueFont;
        private Font _ownValueFont;
        private IContainer components;

        /// <summary>
        /// Creates a new VAD meter.
        /// </summary>
        public VADSpeedo()
        {
            this.InitializeComponent();
            this.SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            this.BackColor = Color.Black;
            this.ForeColor = Color.White;
            this.MinimumSize = new Size(160, 70);
            this.Size = new Size(220, 96);
            // Both fields start as the same instance, created here and owned by this control.
            this._valueFont = this._ownValueFont = new Font("Consolas", 24f, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Point);
        }

        /// <summary>
        /// Gets or sets the displayed value from 0 to 100.
        /// </summary>
        [Category("Meter")]
        [DefaultValue(0f)]
        [Description("The displayed VAD value from 0 to 100.")]
        public float Value
        {
            get { return _value; }
            set
            {
                // Changes smaller than 0.001 after clamping are ignored, so repeated identical
                // updates cause no repaint.
                var clamped = Clamp(value, 0f, 100f);
                if (Math.Abs(_value - clamped) < 0.001f)
                {
                    return;
                }

                _value = clamped;
                this.Invalidate();
            }
        }

        [Category("Appearance")]
        [DefaultValue(true)]
        [Description("Draws the numeric readout using custom 7-segment LED digits.")]
        public bool UseLedDigits
        {
            get => this._useLedDigits;
            set { this._useLedDigits = value; this.Invalidate(); }
        }

        [Category("Appearance")]
        [DefaultValue(6)]
        public int LedDigitSpacing
        {
            get => this._ledDigitSpacing;
            // Each LED setter clamps its input: spacing is at least 1, thickness at least 2, and
            // slant stays within 0–0.6.
            set { this._ledDigitSpacing = Math.Max(1, value); this.Invalidate(); }
        }

        [Category("Appearance")]
        [DefaultValue(4)]
        public int LedSegmentThickness
        {
            get => this._ledSegmentThickness;
            set { this._ledSegmentThickness = Math.Max(2, value); this.Invalidate(); }
        }

        [Category("Appearance")]
        [DefaultValue(0.18f)]
        [Description("Applies an italic-style slant to LED digits.")]
        public float LedSlant
        {
            get => this._ledSlant;
            set { this._ledSlant = Clamp(value, 0f, 0.6f); this.Invalidate(); }
        }

        [Category("Appearance")]
        [DefaultValue(0)]
        [Description("Fine-tunes numeric baseline alignment in pixels. Positive values move text down.")]
        public int ValueBaselineOffset
        {
            get => this._valueBaselineOffset;
            set { this._valueBaselineOffset = value; this.Invalidate(); }
        }

        [Category("Appearance")]
        [DefaultValue(1f)]
        public float CurveHeightScale
        {
            get => this._curveHeightScale;
            // Values above 1 let heightRatio reach 1 before the last bar, so the lower bars
            // collect along the bottom edge. The floor of 0.1 keeps the curve from flattening to a
            // line.
            set { this._curveHeightScale = Math.Max(0.1f, value); this.Invalidate(); }
        }

        [Category("Appearance")]
        [DefaultValue(17f)]
        [Description("Y value (0-100) where the curve reaches about 50% of X.")]
        public float CurveHalfRiseY
        {
            get => this._curveHalfRiseY;
            // Clamped to 1–99 so the growth rate ln 2 / fraction stays finite.
            set { this._curveHalfRiseY = Clamp(value, 1f, 99f); this.Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the configurable meter color.
        /// </summary>
        [Category("Meter")]
        [DefaultValue(typeof(Color), "0, 160, 255")]
        public Color MeterColor
        {
            get => this._meterColor;
            set { this._meterColor = value; this.Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the muted color used by inactive meter segments.
        /// </summary>
        [Category("Meter")]
        public Color InactiveMeterColor
        {
            get => this._inactiveMeterColor;
            set { this._inactiveMeterColor = value; this.Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the number of line segments in the curved meter.
        /// </summary>
        [Category("Meter")]
        [DefaultValue(33)]
        public int SegmentCount
        {
            get => this._segmentCount;
            // Fewer than 4 bars are not accepted.
            set { this._segmentCount = Math.Max(4, value); this.Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the horizontal width of each meter line.
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(4)]
        public int LineWidth
        {
            get => this._lineWidth;
            set { this._lineWidth = Math.Max(1, value); this.Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the vertical height of each meter line.
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(6)]
        public int LineHeight
        {
            get => this._lineHeight;
            set { this._lineHeight = Math.Max(2, value); this.Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the height reserved for the numeric readout.
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(32)]
        public int ValueAreaHeight
        {
            get => this._valueAreaHeight;
            set { this._valueAreaHeight = Math.Max(18, value); this.Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the inset from the control edges to the meter curve.
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(9)]
        public int CurvePadding
        {
            get => this._curvePadding;
            set { this._curvePadding = Math.Max(0, value); this.Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the legacy curve exponent.
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(4.9f)]
        public float CurveExponent
        {
            get => this._curveExponent;
            set { this._curveExponent = Math.Max(0.8f, value); this.Invalidate(); }
        }

        /// <summary>
        /// Gets or sets the numeric readout font.
        /// </summary>
        [Category("Appearance")]
        public Font ValueFont
        {
            get => this._valueFont;
            // A null assignment falls back to the control's Font, so drawing always has a font.
            set { this._valueFont = value ?? this.Font; this.Invalidate(); }
        }

        /// <summary>
        /// Thread-safe VAD update for audio callback threads.
        /// </summary>
        /// <param name="value">Value from 0 to 100.</param>
        public void SetValue(float value)
        {
            // Does not clamp. The Value setter does that once the call reaches the UI thread.
            // Cross-thread calls are queued without waiting, and dropped when no handle exists.
            if (this.IsDisposed || this.Disposing) return;
            if (this.InvokeRequired)
            {
                if (!this.IsHandleCreated) return;
                try { this.BeginInvoke(new Action<float>(this.SetValue), value); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                return;
            }
            this.Value = value;
        }

        /// <inheritdoc />
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(this.BackColor);

            var client = this.ClientRectangle;
            if (client.Width <= 0 || client.Height <= 0)
            {
                return;
            }

            // Example: at the default 220×96 size, with the readout area at its configured 32 px,
            // the curve gets 220 − 18 = 202 px of width and 96 − 32 − 18 = 46 px of height.
            var effectiveValueAreaHeight = GetEffectiveValueAreaHeight(graphics);
            var curveBounds = new Rectangle(
                client.Left + CurvePadding,
                client.Top + CurvePadding,
                Math.Max(1, client.Width - (CurvePadding * 2)),
                Math.Max(1, client.Height - effectiveValueAreaHeight - (CurvePadding * 2)));
            if (curveBounds.Height <= 0)
            {
                curveBounds.Height = Math.Max(1, client.Height / 2);
            }

            this.DrawMeter(graphics, curveBounds);
            this.DrawValue(graphics, client, curveBounds.Bottom, effectiveValueAreaHeight);
        }

        private void DrawMeter(Graphics graphics, Rectangle curveBounds)
        {
            int litSegmentCount;
            if (this.Value >= 100)
            {
                litSegmentCount = this.SegmentCount;
            }
            else
            {
                // Floor means a bar lights only once fully earned. Value 50 with 33 bars lights
                // 16, and 100 lights all 33 through the branch above.
                litSegmentCount = (int)Math.Floor((this.Value / 100f) * this.SegmentCount);
            }
            litSegmentCount = Math.Max(0, Math.Min(this.SegmentCount, litSegmentCount));

            using (Brush inactiveBrush = new SolidBrush(this.InactiveMeterColor))
            using (Brush activeBrush = new SolidBrush(this.MeterColor))
            {
                for (var index = 0; index < this.SegmentCount; index++)
                {
                    // Index 0 is the top of the curve and the last index the bottom, with
                    // normalizedY spaced evenly between them.
                    var normalizedY = this.SegmentCount == 1 ? 1f : (float)index / (this.SegmentCount - 1);
                    var normalizedX = this.CalculateAsymptoticCurveX(normalizedY);
                    var heightRatio = Math.Min(1f, normalizedY * this.CurveHeightScale);
                    // Distance from the right edge grows with normalizedX, so low indices sit at
                    // the top-right and high indices toward the left. LineWidth is subtracted so
                    // the last bar stays inside the bounds.
                    var x = curveBounds.Right - this.LineWidth - (normalizedX * (curveBounds.Width - this.LineWidth));
                    var y = curveBounds.Top + (heightRatio * Math.Max(1, curveBounds.Height - this.LineHeight));
                    var segmentRect = new RectangleF(x, y, this.LineWidth, this.LineHeight);
                    // Lighting fills from the highest index. With 16 of 33 lit, indices 17–32 are
                    // active.
                    var active = index >= this.SegmentCount - litSegmentCount;
                    graphics.FillRectangle(active ? activeBrush : inactiveBrush, segmentRect);
                }
            }
        }

        /// <summary>
        /// Returns 1 − e^(−rate·y), where rate = ln 2 / halfRise, so the result is exactly 0.5 at y
        /// = halfRise. At the default 0.17: y = 0.34 gives 0.75, and y = 1 gives about 0.983, which
        /// is why the curve never quite reaches the left edge.
        /// </summary>
        private float CalculateAsymptoticCurveX(float normalizedY)
        {
            var y = Clamp(normalizedY, 0f, 1f);
            var halfRise = Clamp(this.CurveHalfRiseY / 100f, 0.01f, 0.99f);
            var rate = (float)(Math.Log(2.0) / halfRise);
            return Clamp(1f - (float)Math.Exp(-rate * y), 0f, 1f);
        }

        private void DrawValue(Graphics graphics, Rectangle client, int curveBottom, int effectiveValueAreaHeight)
        {
            // A zero value shows no readout at all, not a "0".
            if (this.Value <= 0)
            {
                return;
            }

            // Math.Round rounds half to even, so 12.5 shows as "12" and 13.5 as "14". The value
            // range limits the text to 1–3 digits.
            var text = Math.Round(this.Value).ToString("0");
            if (this.UseLedDigits)
            {
                this.DrawLedValue(graphics, client, curveBottom, effectiveValueAreaHeight, text);
                return;
            }

            var font = this.ValueFont ?? this.Font;
            var textSize = TextRenderer.MeasureText(
                graphics,
                text,
                font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // The text is right-aligned to the curve padding and pushed right if it would start
            // left of the padding.
            var x = client.Right - this.CurvePadding;
            var textLeft = Math.Max(client.Left + this.CurvePadding, x - textSize.Width);
            // The text's bottom edge sits on the curve's bottom edge, moved by
            // ValueBaselineOffset. It may not start higher than one readout area above that edge,
            // nor above the control.
            var textTop = Math.Max(
                Math.Max(client.Top, curveBottom - Math.Max(1, effectiveValueAreaHeight)),
                curveBottom - textSize.Height + this.ValueBaselineOffset);
            TextRenderer.DrawText(
                graphics,
                text,
                font,
                new Point(textLeft, textTop),
                this.ForeColor,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        private void DrawLedValue(Graphics graphics, Rectangle client, int curveBottom, int effectiveValueAreaHeight, string text)
        {
            // Example: a 32 px area gives a digit height of round(30 × 0.75) = 22 (22.5 rounds to
            // even) and a width of round(22 × 0.62) = 14. Two digits with spacing 6 then take 34
            // px.
            var height = Math.Max(10, (int)Math.Round((effectiveValueAreaHeight - 2) * 0.75f));
            var width = Math.Max(8, (int)Math.Round(height * 0.62f));
            var spacing = this.LedDigitSpacing;
            var totalWidth = (text.Length * width) + ((text.Length - 1) * spacing);
            // Right-aligned like the text readout, with a further 15 px inset from the padding.
            var x = client.Right - this.CurvePadding - 15 - totalWidth;
            var y = Math.Max(
                Math.Max(client.Top, curveBottom - Math.Max(1, effectiveValueAreaHeight)),
                curveBottom - height + this.ValueBaselineOffset);
            var activeColor = this.ForeColor;
            // Unlit segments use the foreground color at alpha 28, so the full digit outline stays
            // faintly visible.
            var inactiveColor = Color.FromArgb(28, activeColor);

            for (var i = 0; i < text.Length; i++)
            {
                var digitX = x + (i * (width + spacing));
                this.DrawLedDigit(graphics, text[i], digitX, y, width, height, activeColor, inactiveColor);
            }
        }

        private void DrawLedDigit(Graphics graphics, char c, int x, int y, int width, int height, Color activeColor, Color inactiveColor)
        {
            var segments = GetDigitSegments(c);
            // Capped at a third of the smaller digit dimension so opposite segments cannot meet.
            // For a 14×22 digit the cap is 4.
            var thickness = Math.Min(Math.Max(2, this.LedSegmentThickness), Math.Max(2, Math.Min(width, height) / 3));
            // The index order of these rectangles matches the order of the flags from
            // GetDigitSegments.
            var rects = new RectangleF[7];
            rects[0] = new RectangleF(x + thickness, y, width - (2 * thickness), thickness); // top
            rects[1] = new RectangleF(x + width - thickness, y + thickness, thickness, (height / 2f) - thickness); // upper right
            rects[2] = new RectangleF(x + width - thickness, y + (height / 2f), thickness, (height / 2f) - thickness); // lower right
            rects[3] = new RectangleF(x + thickness, y + height - thickness, width - (2 * thickness), thickness); // bottom
            rects[4] = new RectangleF(x, y + (height / 2f), thickness, (height / 2f) - thickness); // lower left
            rects[5] = new RectangleF(x, y + thickness, thickness, (height / 2f) - thickness); // upper left
            rects[6] = new RectangleF(x + thickness, y + (height / 2f) - (thickness / 2f), width - (2 * thickness), thickness); // middle

            for (var i = 0; i < rects.Length; i++)
            {
                // The digit's own top and bottom are passed in so every segment is sheared about
                // the same baseline and the pieces stay aligned.
                var segment = BuildSegmentPolygon(rects[i], y, y + height);
                using (var brush = new SolidBrush(segments[i] ? activeColor : inactiveColor))
                {
                    graphics.FillPolygon(brush, segment);
                }
            }
        }

        private PointF[] BuildSegmentPolygon(RectangleF rect, float digitTop, float digitBottom)
        {
            var points = new[]
            {
                new PointF(rect.Left, rect.Top),
                new PointF(rect.Right, rect.Top),
                new PointF(rect.Right, rect.Bottom),
                new PointF(rect.Left, rect.Bottom)
            };
            var slant = this.LedSlant;
            if (slant <= 0)
            {
                return points;
            }

            // Shifts each corner right by (digitBottom − Y) × slant. Example: a 22 px digit at
            // slant 0.18 moves its top corners about 4 px right and leaves its bottom corners in
            // place.
            for (var i = 0; i < points.Length; i++)
            {
                var normalizedAxis = (digitBottom - points[i].Y) / Math.Max(1f, digitBottom - digitTop);
                points[i].X += normalizedAxis * (digitBottom - digitTop) * slant;
            }
            return points;
        }

        private static bool[] GetDigitSegments(char c)
        {
            switch (c)
            {
                case '0': return new[] { true, true, true, true, true, true, false };
                case '1': return new[] { false, true, true, false, false, false, false };
                case '2': return new[] { true, true, false, true, true, false, true };
                case '3': return new[] { true, true, true, true, false, false, true };
                case '4': return new[] { false, true, true, false, false, true, true };
                case '5': return new[] { true, false, true, true, false, true, true };
                case '6': return new[] { true, false, true, true, true, true, true };
                case '7': return new[] { true, true, true, false, false, false, false };
                case '8': return new[] { true, true, true, true, true, true, true };
                case '9': return new[] { true, true, true, true, false, true, true };
                // Any character that is not a digit gets all seven flags false, so it draws as an
                // unlit outline.
                default: return new bool[7];
            }
        }

        private int GetEffectiveValueAreaHeight(Graphics graphics)
        {
            var configured = Math.Max(18, this.ValueAreaHeight);
            // The font height is included even when LED digits are drawn. Example: a 30 px font
            // gives max(32, 38) = 38.
            var fontHeight = (int)Math.Ceiling((this.ValueFont ?? this.Font).GetHeight(graphics));
            return Math.Max(configured, fontHeight + 8);
        }

        private static float Clamp(float value, float minimum, float maximum)
        {
            if (value < minimum)
            {
                return minimum;
            }

            if (value > maximum)
            {
                return maximum;
            }

            return value;
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            // Only the constructor's font is released. A font assigned through ValueFont stays
            // with the code that supplied it.
            if (disposing)
            {
                this._ownValueFont.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }
    }
}
