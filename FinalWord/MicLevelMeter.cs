/*
 * A WinForms meter that draws a 0–1 microphone level as a row or column of colored segments, with
 * one extra segment lit as a peak marker. Levels arrive through the Level setter or SetLevel,
 * which moves calls from other threads onto the UI thread with BeginInvoke; both end in
 * ApplyLevel. ApplyLevel stores the level, raises the peak, records timestamps and starts a 16 ms
 * timer. Each tick lowers the level by DecayPerSecond, holds the peak for PeakHoldMilliseconds,
 * then lets it fall but not below the level. The timer stops once both values reach zero. OnPaint
 * draws the current state, coloring segments by the warning and clipping thresholds.
 */
namespace FinalWord
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// Displays an instantaneous microphone level and a decaying peak marker.
    /// </summary>
    [DefaultProperty(nameof(Level))]
    public class MicLevelMeter : UserControl
    {
        /// <summary>
        /// Drives decay between level updates. It is created stopped and is started only by
        /// ApplyLevel.
        /// </summary>
        private readonly Timer animationTimer;
        private float level;
        private float peakLevel;
        private Orientation orientation = Orientation.Horizontal;
        private int segmentCount = 24;
        private float warningLevel = 0.65f;
        private float clippingLevel = 0.85f;
        private int peakHoldMilliseconds = 750;
        private float decayPerSecond = 0.8f;
        /// <summary>
        /// lastLevelUpdateUtc marks the last ApplyLevel call. peakReachedUtc starts the hold
        /// period. lastAnimationUtc is the reference point for each tick's elapsed time, and
        /// ApplyLevel resets it too.
        /// </summary>
        private DateTime lastLevelUpdateUtc;
        private DateTime peakReachedUtc;
        private DateTime lastAnimationUtc;
        private IContainer components;

        /// <summary>
        /// Creates a new microphone level meter.
        /// </summary>
        public MicLevelMeter()
        {
            this.InitializeComponent();
            // Paints the whole control in OnPaint to an off-screen buffer, so a repaint every 16
            // ms does not flicker.
            this.SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            this.BackColor = Color.FromArgb(24, 24, 24);
            this.MinimumSize = new Size(20, 12);
            this.Size = new Size(240, 28);

            // About 60 ticks per second. Passing components makes the timer part of that
            // container, so Dispose releases it.
            this.animationTimer = new Timer(components) { Interval = 16 };
            this.animationTimer.Tick += this.AnimationTimer_Tick;
        }

        /// <summary>
        /// Gets or sets the displayed microphone level, 0–1.
        /// </summary>
        [Category("Meter")]
        [DefaultValue(0f)]
        [Description("The displayed microphone level, from 0.0 to 1.0.")]
        public float Level
        {
            get => this.level;
            set
            {
                // Uses the same path as SetLevel, so setting Level also raises the peak and
                // restarts animation. NaN becomes 0, and values outside 0–1 are clamped.
                this.ApplyLevel(Clamp01(value));
            }
        }

        /// <summary>
        /// Gets or sets the instantaneous peak marker, 0–1.
        /// </summary>
        [Category("Meter")]
        [DefaultValue(0f)]
        [Description("The current peak indicator level, from 0.0 to 1.0.")]
        public float PeakLevel
        {
            get => this.peakLevel;
            set
            {
                // Sets the marker directly, even below the current level, and restarts the hold
                // period from now.
                this.peakLevel = Clamp01(value);
                this.peakReachedUtc = DateTime.UtcNow;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Gets or sets the number of colored meter segments.
        /// </summary>
        [Category("Meter")]
        [DefaultValue(24)]
        public int SegmentCount
        {
            get => this.segmentCount;
            set
            {
                // OnPaint divides by this count, so zero and negative values are rejected.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                this.segmentCount = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Gets or sets the start of the warning zone.
        /// </summary>
        [Category("Meter")]
        [DefaultValue(0.65f)]
        public float WarningLevel
        {
            get => this.warningLevel;
            set
            {
                var clamped = Clamp01(value);
                // The check runs on the clamped value, so the order of assignment matters. With
                // clipping at 0.85, setting WarningLevel to 0.9 throws. Set ClippingLevel first
                // when raising both.
                if (clamped > this.clippingLevel)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "WarningLevel cannot exceed ClippingLevel.");
                }

                this.warningLevel = clamped;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Gets or sets the start of the clipping zone.
        /// </summary>
        [Category("Meter")]
        [DefaultValue(0.85f)]
        public float ClippingLevel
        {
            get => this.clippingLevel;
            set
            {
                var clamped = Clamp01(value);
                // Mirrors the WarningLevel check. Lowering both means setting WarningLevel first.
                if (clamped < this.warningLevel)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "ClippingLevel cannot be below WarningLevel.");
                }

                this.clippingLevel = clamped;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Gets or sets how long the peak marker remains static before decaying.
        /// </summary>
        [Category("Behavior")]
        [DefaultValue(750)]
        public int PeakHoldMilliseconds
        {
            get => this.peakHoldMilliseconds;
            set
            {
                // Zero is allowed and means the peak starts falling on the first tick after it is
                // reached.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                this.peakHoldMilliseconds = value;
            }
        }

        /// <summary>
        /// Gets or sets the rate at which meter levels decay after updates stop.
        /// </summary>
        [Category("Behavior")]
        [DefaultValue(0.8f)]
        [Description("Amount by which the meter falls per second after updates stop.")]
        public float DecayPerSecond
        {
            get => this.decayPerSecond;
            set
            {
                // Zero is accepted and freezes the level between updates. The peak then only rises
                // to meet the level (see AnimationTimer_Tick).
                if (value < 0 || float.IsNaN(value) || float.IsInfinity(value))
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                this.decayPerSecond = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the meter grows horizontally or vertically.
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(Orientation.Horizontal)]
        public Orientation Orientation
        {
            get => this.orientation;
            set
            {
                this.orientation = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Thread-safe level update for audio callback threads.
        /// </summary>
        /// <param name="value">Level between 0 and 1.</param>
        public void SetLevel(float value)
        {
            value = Clamp01(value);
            if (this.IsDisposed || this.Disposing)
            {
                return;
            }

            // Off the UI thread, the clamped value is queued back through this method and the call
            // returns without waiting. Without a window handle the update is dropped. Exceptions
            // from a control torn down between the checks and BeginInvoke are swallowed.
            if (this.InvokeRequired)
            {
                if (!this.IsHandleCreated)
                {
                    return;
                }

                try
                {
                    this.BeginInvoke(new Action<float>(this.SetLevel), value);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }

            this.ApplyLevel(value);
        }

        /// <inheritdoc />
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.None;
            graphics.Clear(this.BackColor);

            var meterRect = this.ClientRectangle;
            // Leaves a 2 px border of background around the segments.
            meterRect.Inflate(-2, -2);
            if (meterRect.Width <= 0 || meterRect.Height <= 0 || this.segmentCount <= 0)
            {
                return;
            }

            var extent = this.orientation == Orientation.Horizontal ? meterRect.Width : meterRect.Height;
            var spacing = 2f;
            // Example: the default 240 px width leaves 236 px inside the border. With 24 segments
            // and 23 gaps of 2 px, each segment is (236 − 46) / 24 ≈ 7.9 px. The value is floored
            // at 1 px.
            var segmentExtent = (extent - (spacing * (this.segmentCount - 1))) / this.segmentCount;
            if (segmentExtent < 1f)
            {
                segmentExtent = 1f;
            }

            // Ceiling lights a segment for any nonzero level. Level 0.01 × 24 = 0.24 lights 1
            // segment, and 0.5 lights 12.
            var filled = (int)Math.Ceiling(this.level * this.segmentCount);
            // Floor plus the cap maps peak 1.0 (24) to the last index, 23. Peak 0.5 maps to index
            // 12, the segment just past 12 filled ones. A zero peak gives −1, so no marker is
            // drawn.
            var peakIndex = this.peakLevel > 0
                ? Math.Min(this.segmentCount - 1, (int)Math.Floor(this.peakLevel * this.segmentCount))
                : -1;

            for (var i = 0; i < this.segmentCount; i++)
            {
                // A segment takes its zone from its upper edge. With 24 segments and the default
                // thresholds, index 15 (16/24 ≈ 0.667) is the first yellow one and index 20 (21/24
                // = 0.875) the first red one.
                var normalized = (i + 1f) / this.segmentCount;
                var zoneColor = this.GetZoneColor(normalized);
                var active = i < filled;
                var isPeak = i == peakIndex;
                // Unlit segments are dimmed rather than skipped, so the zone layout stays visible
                // at zero level.
                var color = active || isPeak ? zoneColor : Dim(zoneColor);

                RectangleF segmentRect;
                if (this.orientation == Orientation.Horizontal)
                {
                    var left = meterRect.Left + (i * (segmentExtent + spacing));
                    segmentRect = new RectangleF(left, meterRect.Top, segmentExtent, meterRect.Height);
                }
                else
                {
                    // Vertical meters grow upward: segment 0 sits at the bottom edge.
                    var top = meterRect.Bottom - ((i + 1) * segmentExtent) - (i * spacing);
                    segmentRect = new RectangleF(meterRect.Left, top, meterRect.Width, segmentExtent);
                }

                using (var brush = new SolidBrush(color))
                {
                    graphics.FillRectangle(brush, segmentRect);
                }

                if (active || isPeak)
                {
                    // A translucent white line across the top edge highlights lit segments only.
                    using (var gloss = new Pen(Color.FromArgb(90, Color.White)))
                    {
                        graphics.DrawLine(gloss, segmentRect.Left, segmentRect.Top, segmentRect.Right - 1, segmentRect.Top);
                    }
                }
            }
        }

        /// <inheritdoc />
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Stops ticks from invalidating a control without a window. ApplyLevel restarts the
            // timer only once a handle exists.
            this.animationTimer.Stop();
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// A value equal to the current peak also restarts the hold period. lastAnimationUtc is
        /// reset so the next tick measures elapsed time from this update.
        /// </summary>
        private void ApplyLevel(float value)
        {
            var now = DateTime.UtcNow;
            this.level = value;
            this.lastLevelUpdateUtc = now;

            if (value >= this.peakLevel)
            {
                this.peakLevel = value;
                this.peakReachedUtc = now;
            }

            this.lastAnimationUtc = now;
            if ((this.level > 0 || this.peakLevel > 0) && this.IsHandleCreated)
            {
                this.animationTimer.Start();
            }

            this.Invalidate();
        }

        private void AnimationTimer_Tick(object sender, EventArgs e)
        {
            var now = DateTime.UtcNow;
            // Example: decay 0.8 over a 16 ms tick removes about 0.0128, so a full-scale level
            // falls to zero in about 1.25 s.
            var deltaSeconds = (float)(now - this.lastAnimationUtc).TotalSeconds;
            this.lastAnimationUtc = now;

            if (this.decayPerSecond > 0 && now > this.lastLevelUpdateUtc)
            {
                this.level = Math.Max(0, this.level - (this.decayPerSecond * deltaSeconds));
            }

            // Once the hold expires, the peak falls at the same rate as the level but never below
            // it, so the marker comes to rest on the level bar.
            if ((now - this.peakReachedUtc).TotalMilliseconds >= this.peakHoldMilliseconds)
            {
                if (this.decayPerSecond > 0)
                {
                    this.peakLevel = Math.Max(this.level, this.peakLevel - (this.decayPerSecond * deltaSeconds));
                }
                else
                {
                    this.peakLevel = Math.Max(this.level, this.peakLevel);
                }
            }

            // Idle meters stop ticking. The next ApplyLevel with a nonzero value starts the timer
            // again.
            if (this.level <= 0 && this.peakLevel <= 0)
            {
                this.animationTimer.Stop();
            }

            this.Invalidate();
        }

        /// <summary>
        /// Thresholds are inclusive. Clipping is tested first, so when both thresholds are equal
        /// the segment is red.
        /// </summary>
        private Color GetZoneColor(float normalized)
        {
            if (normalized >= this.clippingLevel)
            {
                return Color.FromArgb(255, 55, 45);
            }

            if (normalized >= this.warningLevel)
            {
                return Color.FromArgb(255, 205, 35);
            }

            return Color.FromArgb(45, 225, 85);
        }

        /// <summary>
        /// Keeps 20% of each channel, with a floor of 8. For example, red (255, 55, 45) becomes
        /// (51, 11, 9).
        /// </summary>
        private static Color Dim(Color color) => Color.FromArgb(
            Math.Max(8, (int)(color.R * 0.20f)),
            Math.Max(8, (int)(color.G * 0.20f)),
            Math.Max(8, (int)(color.B * 0.20f)));

        private static float Clamp01(float value)
        {
            // Math.Max and Math.Min return NaN when given NaN, so it is mapped to 0 explicitly.
            if (float.IsNaN(value))
            {
                return 0;
            }

            return Math.Max(0, Math.Min(1, value));
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Disposing the container also disposes the animation timer registered with it.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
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
