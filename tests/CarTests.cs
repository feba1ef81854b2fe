/*
 * Exercises the launcher's car card and the picker form it opens. Both are driven by invoking
 * their non-public key and mouse handlers through reflection, and by writing pad lines that the
 * launcher polls. The first test runs on the launcher's UI thread. It schedules continuations on
 * that thread's synchronization context so the picker can be driven from the same thread that
 * clicked the card. The second test builds cards and pickers directly to check how the index
 * wraps.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static TMVFANMP.Tests.Launcher;

namespace TMVFANMP.Tests {
    // Car choice: the cards, the picker, and the pictures from cars.zip.
    public class CarTests {
        /// <summary>
        /// GetMethod matches the exact runtime type of e. If no handler takes that type, Invoke is
        /// called on null and throws.
        /// </summary>
        static void Send(Control c, string on, object e) =>
            c.GetType().GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(c, new[] { e });
        /// <summary>
        /// Reads the private frame field that dragging on the picker changes.
        /// </summary>
        static int Frame(CarSelectForm f) => (int)typeof(CarSelectForm).GetField("frame", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);

        /// <summary>
        /// Polls until a visible picker is open, then pauses 300 ms before returning it.
        /// </summary>
        static async Task<CarSelectForm> Picker() {
            CarSelectForm f = null;
            await Until(() => (f = Application.OpenForms.OfType<CarSelectForm>().FirstOrDefault(x => x.Visible)) != null);
            await Task.Delay(300);
            return f;
        }

        [Fact]
        public void CardStepsAndOpensThePickerThatStepsJumpsTurnsAndSelects() {
            NewGame();
            // Starting from 11, Right, Right, Left gives 12.
            Core.Set("Car", "11");
            Press();
            Run(async l => {
                var card = All(l).OfType<CarCard>().First(c => c.Visible && c.Who == "Player 1");
                Send(card, "OnKeyDown", new KeyEventArgs(Keys.Right));
                Send(card, "OnKeyDown", new KeyEventArgs(Keys.Right));
                Send(card, "OnKeyDown", new KeyEventArgs(Keys.Left));
                Assert.Equal(12, card.Index);

                // The continuation is registered before the click so it is already waiting when
                // the picker opens. Escape cancels, so the index stays 12.
                var cancel = Picker().ContinueWith(t => Send(t.Result, "OnKeyDown", new KeyEventArgs(Keys.Escape)), TaskScheduler.FromCurrentSynchronizationContext());
                card.PerformClick();
                await cancel;
                Assert.Equal(12, card.Index);

                var pick = Picker().ContinueWith(async t => {
                    var f = t.Result;
                    Send(f, "OnKeyDown", new KeyEventArgs(Keys.Right));
                    // From 12, Right gives 13 and the RB jump gives 18. Until waits because the
                    // pad is polled rather than sent.
                    Press("0 0x200");                                   // RB jumps 5 cars
                    await Until(() => f.Index == 18);
                    Press("0 0");
                    var stage = new Point(f.ClientSize.Width / 2, 200);
                    Send(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, stage.X, stage.Y, 0));
                    int before = Frame(f);
                    // A 65-pixel drag to the right is expected to turn the frame back by 3.
                    Send(f, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, stage.X + 65, stage.Y, 0));
                    Send(f, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, stage.X + 65, stage.Y, 0));
                    Assert.Equal(before - 3, Frame(f));
                    Send(f, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                }, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
                card.PerformClick();
                await pick;
                Assert.Equal(18, card.Index);
            });
            // An empty pad file leaves no pad connected for later tests.
            Press();
            Assert.True(CarPics.Ready);
            Assert.Equal(4, CarPics.Frames);
            Assert.NotNull(CarPics.Frame(0, 5));
            Assert.Null(CarPics.Frame(10, 0));
            Assert.Null(CarPics.Frame(-1, 0));
        }

        [Fact]
        public void CardAndPickerStepOnARingThatHoldsTheGamesOwnCarOnlyWhenAllowed() {
            var names = new List<string> { "A", "B", "C" };
            Run(async l => {
                // With the third argument true, the ring is -1..2, and -5 lands on -1. Step(-1)
                // wraps to 2, and Step(2) from 2 goes to -1 then 0.
                var card = new CarCard(names, -5, true);
                int changed = 0;
                card.Changed += (s, e) => changed++;
                Assert.Equal(-1, card.Index);
                card.Step(-1); Assert.Equal(2, card.Index);
                card.Step(2); Assert.Equal(0, card.Index);
                card.Index = 0;
                // Only the two Steps count; setting Index to its current 0 raises nothing.
                Assert.Equal(2, changed);
                // Without the flag, 99 becomes 2, Step(1) wraps to 0, and -1 leaves it at 0.
                var plain = new CarCard(names, 99);
                Assert.Equal(2, plain.Index);
                plain.Step(1); Assert.Equal(0, plain.Index);
                plain.Index = -1; Assert.Equal(0, plain.Index);
                // On the ring -1..2, -7 from -1 moves seven places back to 0.
                using (var f = new CarSelectForm(names, 0, true, "")) { f.TestStep(-1); Assert.Equal(-1, f.Index); f.TestStep(-7); Assert.Equal(0, f.Index); }
                // On the ring 0..2, 0-1 wraps to 2, and 2+5 is 7, mod 3 is 1.
                using (var f = new CarSelectForm(names, 0, false, "")) { f.TestStep(-1); Assert.Equal(2, f.Index); f.TestStep(5); Assert.Equal(1, f.Index); }
            });
        }
    }
}
