using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using HidSharp.Reports;
using Xunit;
using static TMVFANMP.Tests.Launcher;

namespace TMVFANMP.Tests {
    // Controllers: PadNav through the stand-in XInput pad, and the HID report decoding.
    public class PadTests {
        // holds the buttons (and sticks) of pad 0 for a moment, then lets go
        static async Task Tap(string pad) { Press("0 " + pad); await Task.Delay(200); Press("0 0"); await Task.Delay(200); }

        [Fact]
        public void PadMovesPressesSwitchesPagesAndPressesTheBigButton() {
            string game = NewGame();
            Press("0 0");
            try {
                Run(async l => {
                    All(l).OfType<TextBox>().First(t => t.Visible).Focus();         // player 1's name
                    await Tap("0x2");                                               // down: the next item
                    Assert.Equal(new System.Drawing.Point(262, 74), l.ActiveControl.Location);
                    Assert.Equal(PadNav.Hint("xbox"), Status(l));
                    await Tap("0 0 -30000");                                        // the stick down: the next item
                    Assert.Equal(new System.Drawing.Point(508, 74), l.ActiveControl.Location);
                    for (int i = 0; i < 5; i++) await Tap("0x200");                 // RB five pages on
                    Assert.True(Find<LobbyButton>(l, "Single Player").Selected);
                    var card = (CarCard)l.ActiveControl;
                    int car = card.Index;
                    await Tap("0x8");                                               // right steps the car
                    Assert.Equal(car + 1, card.Index);
                    await Tap("0x1000");                                            // A opens the picker
                    await Until(() => Application.OpenForms.OfType<CarSelectForm>().Any(f => f.Visible));
                    await Task.Delay(300);
                    await Tap("0x2000");                                            // B backs out of it
                    await Until(() => !Application.OpenForms.OfType<CarSelectForm>().Any(f => f.Visible));
                    await Task.Delay(300);
                    await Tap("0x2");                                               // down to the level list
                    var level = (ComboBox)l.ActiveControl;
                    await Tap("0x1000");                                            // A opens it, B closes it
                    Assert.True(level.DroppedDown);
                    await Tap("0x2000");
                    Assert.False(level.DroppedDown);
                    await Tap("0x10");                                              // Start: Play
                    Assert.StartsWith("Starting TM5 - single player", Status(l));
                    await Tap("0x100");                                             // LB back a page
                    Assert.True(Find<LobbyButton>(l, "Host Online").Selected);
                });
                Assert.Contains("--tmv-car " + Core.Get("Car"), Launches(game).Single());
            } finally { Press(); End(game); }
        }

        [Fact]
        public void HintNamesTheButtonsOfThePadInUse() {
            Assert.Equal("Controller: L1 / R1 = pages   d-pad = move / change   Cross = select   Circle = close list   Options = the big button", PadNav.Hint("ps5"));
            Assert.Equal("Controller: L / R = pages   d-pad = move / change   B = select   A = close list   Plus = the big button", PadNav.Hint("switch"));
            Assert.Equal(PadNav.Hint("xbox"), PadNav.Hint("generic"));
            Assert.Contains("LB / RB = pages", PadNav.Hint("xbox"));
        }

        static HidPads.State Decode(string kind, params (int at, int value)[] set) {
            var r = new byte[64];
            foreach (var (at, value) in set) r[at] = (byte)value;
            return new HidPads.Pad(kind, kind, null).Decode(r);
        }

        [Fact]
        public void EachKindsReportsDecodeToXInputsLayout() {
            // DualShock 4 over USB: cross and the hat up, R1 and Options, left stick full right and up
            var s = Decode("ps4", (0, 0x01), (1, 255), (2, 0), (3, 128), (5, 0x20 | 0), (6, 0x02 | 0x20));
            Assert.Equal((0x1000 | 0x1 | 0x200 | 0x10, 1f, 1f), (s.Buttons, s.LX, s.LY));
            Assert.Equal(0x4000 | 0x8 | 0x2, Decode("ps4", (0, 0x11), (3, 128), (4, 128), (7, 0x10 | 3)).Buttons);     // Bluetooth: square, down-right
            Assert.Equal(0x2000 | 0x4 | 0x100, Decode("ps5", (0, 0x01), (8, 0x40 | 6), (9, 0x01)).Buttons);              // circle, left, L1
            Assert.Equal(0x8000 | 0x20, Decode("ps5", (0, 0x31), (9, 0x80 | 8), (10, 0x10)).Buttons);                   // Bluetooth: triangle, Create
            // Switch Pro, full report: B is the bottom button (XInput's A), up, R; left stick 12-bit full left
            s = Decode("switch", (0, 0x30), (3, 0x04 | 0x40), (5, 0x02), (6, 0), (7, 0x80), (8, 0x80));
            Assert.Equal((0x1000 | 0x1 | 0x200, -1f), (s.Buttons, s.LX));
            Assert.Equal(0x2000 | 0x10, Decode("switch", (0, 0x3F), (1, 0x02), (2, 0x02), (3, 8), (5, 0x80), (7, 0x80)).Buttons);
            Assert.Equal((ushort)0, Decode("ps4", (0, 0x01), (5, 8)).Buttons);                                          // hat released
        }

        [Fact]
        public void GenericPadsAreReadThroughTheirReportDescriptor() {
            // a gamepad: 8 buttons, a 4-bit hat, 4 bits of padding, X, Y, Z, Rz of one byte each; no report ids
            var desc = new ReportDescriptor(new byte[] {
                0x05, 0x01, 0x09, 0x05, 0xA1, 0x01,
                0x05, 0x09, 0x19, 0x01, 0x29, 0x08, 0x15, 0x00, 0x25, 0x01, 0x75, 0x01, 0x95, 0x08, 0x81, 0x02,
                0x05, 0x01, 0x09, 0x39, 0x15, 0x00, 0x25, 0x07, 0x75, 0x04, 0x95, 0x01, 0x81, 0x42, 0x75, 0x04, 0x95, 0x01, 0x81, 0x03,
                0x09, 0x30, 0x09, 0x31, 0x09, 0x32, 0x09, 0x35, 0x15, 0x00, 0x26, 0xFF, 0x00, 0x75, 0x08, 0x95, 0x04, 0x81, 0x02,
                0xC0 });
            var s = new HidPads.Pad("generic", "pad", desc).Decode(new byte[] { 0, 0x01 | 0x80, 2, 255, 0, 0, 128 });
            Assert.Equal((0x1000 | 0x10 | 0x8, 1f, 1f, -1f), (s.Buttons, s.LX, s.LY, s.RX));
            Assert.Equal(new[] { "ps5", "ps4", "switch", null, "generic" },
                new[] { HidPads.KindOf(0x054C, 0x0CE6), HidPads.KindOf(0x054C, 0x09CC), HidPads.KindOf(0x057E, 0x2009), HidPads.KindOf(0x045E, 0x02FF), HidPads.KindOf(0x0079, 0x0006) });
        }
    }
}
