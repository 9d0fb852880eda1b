/*
 * Checks the custom controls' rules. The level meter rejects the tested out-of-range settings, the
 * speedometer clamps its value to 0 to 100 and leaves default properties out of designer
 * serialization, and the list and text boxes show their painted vertical scroll bar only while
 * their content overflows. The scroll-bar test runs its form through the Ui helper.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FinalWord.Tests
{
    public class ControlTests
    {
        [Fact]
        public void MeterRulesHold()
        {
            using (var meter = new MicLevelMeter())
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => meter.WarningLevel = 0.9f);
                Assert.Throws<ArgumentOutOfRangeException>(() => meter.ClippingLevel = 0.5f);
                Assert.Throws<ArgumentOutOfRangeException>(() => meter.SegmentCount = 0);
                Assert.Throws<ArgumentOutOfRangeException>(() => meter.PeakHoldMilliseconds = -1);

                // A valid level is set first, so the check shows that NaN resets the level to 0
                // rather than leaving the old value.
                meter.Level = 0.5f;
                meter.Level = float.NaN;
                Assert.Equal(0f, meter.Level);
            }

            using (var speedo = new VADSpeedo())
            {
                // Out-of-range values are clamped: 150 becomes 100 and -5 becomes 0.
                speedo.Value = 150;
                Assert.Equal(100f, speedo.Value);
                speedo.Value = -5;
                Assert.Equal(0f, speedo.Value);

                // The designer leaves out, and resets to, the declared defaults.
                foreach (var name in new[] { "SegmentCount", "CurveHalfRiseY", "MeterColor" })
                {
                    var property = TypeDescriptor.GetProperties(speedo)[name];
                    Assert.False(property.ShouldSerializeValue(speedo), name);
                }
            }
        }

        private static Control PaintedBar(Control owner)
        {
            // Single fails the test if the wrapper holds no painted bar or more than one.
            return owner.Controls.Cast<Control>().Single(c => c.GetType().Name == "DarkVScrollBar");
        }

        [Fact]
        public void PaintedScrollBarsFollowTheContent()
        {
            Ui.Run(() =>
            {
                using (var form = new Form { ClientSize = new System.Drawing.Size(300, 200) })
                {
                    var list = new galvonexListBox { Dock = DockStyle.Left, Width = 150 };
                    var text = new galvonexTextBox { Dock = DockStyle.Fill };
                    form.Controls.Add(text);
                    form.Controls.Add(list);
                    object sender = null;
                    list.SelectedIndexChanged += (s, e) => sender = s;
                    Ui.Show(form);

                    list.Items.Add("one row");
                    // The condition never holds, so the pump runs for its whole 200 ms before the
                    // bars are checked.
                    Ui.Pump(() => false, 200);
                    Assert.False(PaintedBar(list).Visible);
                    Assert.False(PaintedBar(text).Visible);

                    // Forty more rows and lines overflow both 200-pixel-high controls, so each bar
                    // must appear.
                    for (int i = 0; i < 40; i++)
                    {
                        list.Items.Add("row " + i);
                        text.AppendText("line " + i + Environment.NewLine);
                    }

                    Assert.True(Ui.Pump(() => PaintedBar(list).Visible && PaintedBar(text).Visible, 2000));

                    // The wheel scrolls through the painted bar alone, so the native list must not.
                    var wheel = new HandledMouseEventArgs(MouseButtons.None, 0, 10, 10, -120);
                    // OnMouseWheel is protected, so reflection raises one notch down (delta -120)
                    // on the inner ListBox.
                    typeof(Control).GetMethod("OnMouseWheel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(list.Controls.OfType<ListBox>().Single(), new object[] { wheel });
                    Assert.True(wheel.Handled);

                    // SelectedIndexChanged reports the wrapper as its sender, not the inner
                    // ListBox.
                    list.SelectedIndex = 3;
                    Assert.Same(list, sender);

                    // Emptying both controls must hide the bars again.
                    list.Items.Clear();
                    text.Clear();
                    Assert.True(Ui.Pump(() => !PaintedBar(list).Visible && !PaintedBar(text).Visible, 2000));
                }
            });
        }
    }
}
