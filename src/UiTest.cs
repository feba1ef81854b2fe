/*
 * Switches the lobby through its three pages and saves a PNG of each, then opens a car picker,
 * steps it and saves three more, appending a timestamped line to uitest.txt after each check. Run
 * is async void and paced only by fixed delays, so every capture assumes the page or picker has
 * finished drawing by then. Any exception is written to the log instead of thrown, and the lobby
 * is closed either way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TMVFANMP
{
    // Screenshots of the lobby, for checking a change without driving it by hand.
    //
    // Only runs when the launcher is started with TMV_UITEST set to a folder.
    internal static class UiTest
    {
        /// <summary>
        /// Read afresh on each use; Run and Save need it set, since Path.Combine and
        /// Directory.CreateDirectory throw on null.
        /// </summary>
        public static string Folder => Environment.GetEnvironmentVariable("TMV_UITEST");

        private static void Save(Control c, string name)
        {
            using (var bmp = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(bmp, new Rectangle(Point.Empty, c.Size));
                bmp.Save(Path.Combine(Folder, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Yields each control and then all of its descendants, depth first, so cards nested in
        /// panels are found.
        /// </summary>
        private static IEnumerable<Control> Controls(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (Control d in Controls(x)) yield return d;
            }
        }

        public static async void Run(Lobby lobby, Action<string> show)
        {
            Directory.CreateDirectory(Folder);
            string log = Path.Combine(Folder, "uitest.txt");
            void Say(string s) => File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss ") + s + Environment.NewLine);

            try
            {
                // Give the car gallery time to finish its first load.
                await Task.Delay(1500);
                Say($"3D cars in the launcher: {CarPics.Ready}, {CarPics.Frames} angles");
                foreach (var page in new[] { "Local Co-op", "Single Player", "Online" })
                {
                    show(page);
                    await Task.Delay(1200);
                    Save(lobby, "page_" + page.Replace(" ", ""));
                    Say("page " + page);
                }

                show("Local Co-op");
                await Task.Delay(500);
                // The Visible filter keeps only the cards shown on this page, not those left in
                // hidden ones.
                var cards = UiTest.Controls(lobby).OfType<CarCard>().Where(c => c.Visible).ToList();
                Say($"car cards on Local Co-op: {cards.Count} ({string.Join(", ", cards.Select(c => c.Who + "=" + c.Index))})");

                var cars = Core.Cars();
                var picker = new CarSelectForm(cars, cards.Count > 0 ? cards[0].Index : 0, false, "Player 1");
                picker.StartPosition = FormStartPosition.Manual;
                // Far left of the screen, so the picker stays out of view while being captured.
                picker.Location = new Point(-2000, 100);
                picker.Show();
                await Task.Delay(1200);
                Save(picker, "carselect_1");
                // Steps of +1 then -2 end one below the start: from index 5 the picker shows 6,
                // then 4.
                picker.TestStep(1);
                await Task.Delay(900);
                Save(picker, "carselect_2");
                picker.TestStep(-2);
                await Task.Delay(900);
                Save(picker, "carselect_3");
                Say($"car select: index {picker.Index} = {cars[picker.Index]}");
                picker.Close();

                if (cards.Count > 0)
                {
                    int before = cards[0].Index;
                    cards[0].Step(1);
                    Say($"card step: {before} -> {cards[0].Index}");
                    // Undoes the step, so the card ends where it began.
                    cards[0].Step(-1);
                }

                Say("done");
            }
            catch (Exception e)
            {
                Say("error: " + e);
            }
            await Task.Delay(300);
            lobby.Close();
        }
    }
}
