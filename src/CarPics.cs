/*
 * Loads car picture frames from an embedded zip and draws them in two places: a compact option row
 * and a full picker dialog. CarPics opens the archive once, reads the frame count, decodes a car's
 * frames on first request and keeps up to sixteen cars decoded, dropping the one decoded earliest.
 * CarCard holds the chosen index, advances its own frame counter on a timer and, when clicked,
 * opens CarSelectForm modally with that index, copying the result back only on OK. Both controls
 * use the same wrap-around arithmetic, where index -1 stands for the in-game choice when allowGame
 * is set, and both ask CarPics.Frame for the image to draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace TMVFANMP
{
    // pictures of the cars. an optional embedded cars.zip holds the frames of each car as
    // <id>_<frame>.jpg plus an index.txt that says how many frames there are, and the cards
    // and the picker spin them while they are showing. without the zip the cards show plain
    // text and nothing else changes.
    internal static class CarPics
    {
        /// <summary>
        /// The whole archive is held in memory for the program's lifetime; it is null when the zip
        /// is absent or failed to open.
        /// </summary>
        private static ZipArchive zip;
        /// <summary>
        /// Set before the load is tried, so a missing or broken zip is looked for once and never
        /// retried.
        /// </summary>
        private static bool opened;
        /// <summary>
        /// -1 until Frames has run; any value above zero is kept as the cached answer.
        /// </summary>
        private static int frames = -1;
        /// <summary>
        /// Decoded frames per car id. A null value is stored for cars with no readable picture, so
        /// they are not scanned again.
        /// </summary>
        private static readonly Dictionary<int, Image[]> cache = new Dictionary<int, Image[]>();
        /// <summary>
        /// Car ids in the order they were first decoded; the front is evicted first once more than
        /// 16 are held.
        /// </summary>
        private static readonly List<int> order = new List<int>();
        private static ZipArchive Zip
        {
            get
            {
                if (!opened)
                {
                    opened = true;
                    try
                    {
                        Stream s = Core.EmbeddedStream("cars.zip");
                        if (s != null)
                        {
                            MemoryStream m = new MemoryStream();
                            s.CopyTo(m);
                            // Without rewinding, the archive would be read from the end of the
                            // copied bytes and opening it would fail.
                            m.Position = 0;
                            zip = new ZipArchive(m, ZipArchiveMode.Read);
                        }
                    }
                    catch
                    {
                        zip = null;
                    }
                }
                return zip;
            }
        }

        public static bool Ready
        {
            get
            {
                // Pictures count as available only when the archive also has index.txt; an archive
                // without it is treated like no zip at all.
                return Zip != null && Zip.GetEntry("index.txt") != null;
            }
        }

        public static int Frames
        {
            get
            {
                if (frames > 0)
                {
                    return frames;
                }
                // 18 is the fallback when index.txt is missing, unreadable or has no valid frames=
                // line, since any exception is swallowed below. With several frames= lines the
                // last one that parses wins; frames=24 gives 24.
                frames = 18;
                try
                {
                    using (StreamReader r = new StreamReader(Zip.GetEntry("index.txt").Open()))
                    {
                        string l;
                        while ((l = r.ReadLine()) != null)
                        {
                            if (l.StartsWith("frames="))
                            {
                                int f;
                                // Substring(7) skips the seven characters of the frames= prefix.
                                if (int.TryParse(l.Substring(7), out f))
                                {
                                    frames = f;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                return frames;
            }
        }

        /// <summary>
        /// Returns one slot per frame, in frame order, for a car id; slots whose jpg is missing or
        /// will not decode stay null. Negative ids (the in-game choice) and a missing archive give
        /// null, as does a car with no frame at all.
        /// </summary>
        public static Image[] For(int car)
        {
            if (car < 0 || !Ready)
            {
                return null;
            }
            Image[] imgs;
            if (cache.TryGetValue(car, out imgs))
            {
                return imgs;
            }
            // Entries are looked up as <id>_<frame>.jpg, so car 7 with 18 frames reads 7_0.jpg to
            // 7_17.jpg.
            int n = Frames;
            imgs = new Image[n];
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                ZipArchiveEntry e = Zip.GetEntry(car + "_" + i + ".jpg");
                if (e != null)
                {
                    try
                    {
                        // The memory stream is not disposed because GDI+ needs the source stream
                        // to stay open for as long as the Image is used.
                        MemoryStream m = new MemoryStream();
                        using (Stream s = e.Open())
                        {
                            s.CopyTo(m);
                        }
                        m.Position = 0;
                        imgs[i] = Image.FromStream(m);
                        any = true;
                    }
                    catch
                    {
                    }
                }
            }
            if (!any)
            {
                imgs = null;
            }
            // The result, null included, is cached and recorded in order; then the oldest cars are
            // dropped until 16 remain, disposing their frames. With 16 held, loading a 17th
            // disposes the images of the car decoded first, even if it was drawn recently.
            cache[car] = imgs;
            order.Add(car);
            while (order.Count > 16)
            {
                int old = order[0];
                order.RemoveAt(0);
                Image[] oldImgs;
                if (cache.TryGetValue(old, out oldImgs) && oldImgs != null)
                {
                    foreach (Image im in oldImgs)
                    {
                        if (im != null)
                        {
                            im.Dispose();
                        }
                    }
                }
                cache.Remove(old);
            }
            return imgs;
        }

        public static Image Frame(int car, int f)
        {
            Image[] imgs = For(car);
            if (imgs == null || imgs.Length == 0)
            {
                return null;
            }
            // Wraps any frame counter, including negative ones from turning left, into range: with
            // 18 frames, 20 gives 2 and -1 gives 17.
            int i = ((f % imgs.Length) + imgs.Length) % imgs.Length;
            // A missing frame falls back to the first decoded one, so a gap in the zip shows a
            // still picture rather than a blank.
            return imgs[i] ?? imgs.FirstOrDefault(x => x != null);
        }
    }

    // an option row that is a car: click it and the picker opens. left and right pick the
    // car here, and with allowGame the car last picked in the game itself is offered too.
    internal class CarCard : LobbyButton
    {
        /// <summary>
        /// Raised only when Index actually changes, whether through keys, Step or the picker.
        /// </summary>
        public event EventHandler Changed;
        /// <summary>
        /// Label passed to the picker, which shows it at its top right when not empty.
        /// </summary>
        public string Who = "";

        private readonly List<string> names;
        private readonly bool allowGame;
        private int index;
        /// <summary>
        /// Counts up without limit; CarPics.Frame wraps it to the frame count.
        /// </summary>
        private int frame;
        /// <summary>
        /// About seven frame steps per second while the card is visible.
        /// </summary>
        private readonly Timer spin = new Timer { Interval = 140 };

        public CarCard(List<string> names, int selected, bool allowGame = false)
            : base("", false)
        {
            this.names = names;
            this.allowGame = allowGame;
            // clamps into range. with allowGame and 10 names, -5 becomes -1 and 99 becomes 9. with
            // no names, 0 is used and CarName shows "?".
            index = Math.Max(allowGame ? -1 : 0, Math.Min(names.Count - 1, selected));
            // The spin only advances for a real car with pictures; otherwise the timer causes no
            // repaint.
            spin.Tick += delegate
            {
                if (Visible && CarPics.Ready && index >= 0)
                {
                    frame++;
                    Invalidate();
                }
            };
            spin.Start();
            // The timer is disposed with the card so its tick no longer runs on a disposed
            // control.
            Disposed += delegate { spin.Dispose(); };
            Click += delegate { Choose(); };
        }

        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                // Same clamp as the constructor; setting the value it already has does nothing and
                // raises no event.
                int v = Math.Max(allowGame ? -1 : 0, Math.Min(names.Count - 1, value));
                if (v != index)
                {
                    index = v;
                    Invalidate();
                    if (Changed != null)
                    {
                        Changed(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Moves by d with wrap-around over all choices, the in-game one included. With allowGame
        /// and 10 names, lo is -1 and n is 11: from 9, Right gives ((9+1+1) % 11) - 1 = -1, and
        /// Right again gives 0. Without allowGame, 9 plus 1 wraps to 0 and 0 minus 1 wraps to 9.
        /// </summary>
        public void Step(int d)
        {
            int lo = allowGame ? -1 : 0;
            int n = names.Count - lo;
            Index = ((index - lo + d) % n + n) % n + lo;
        }

        private string CarName
        {
            get
            {
                if (index < 0)
                {
                    return "Last car you picked in the game";
                }
                return index < names.Count ? names[index] : "?";
            }
        }

        /// <summary>
        /// Opens the picker modally over this card's form. Back, Escape or closing leaves the card
        /// as it was; OK goes through Index so Changed fires only if the pick differs.
        /// </summary>
        private void Choose()
        {
            using (CarSelectForm f = new CarSelectForm(names, index, allowGame, Who))
            {
                if (f.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    Index = f.Index;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Rectangle r = ClientRectangle;
            using (SolidBrush b = new SolidBrush(Theme.Bg))
            {
                g.FillRectangle(b, r);
            }
            // Highlight when focused or when the mouse is over the card; this is worked out at
            // paint time, which is why mouse enter and leave repaint.
            bool on = Focused || ClientRectangle.Contains(PointToClient(Cursor.Position));
            using (System.Drawing.Drawing2D.GraphicsPath p = Theme.Round(new RectangleF(0.5f, 0.5f, r.Width - 1.5f, r.Height - 1.5f), 7))
            {
                using (SolidBrush b = new SolidBrush(Theme.Panel))
                {
                    g.FillPath(b, p);
                }
                // Clipping to the rounded panel keeps the picture inside its corners; the clip is
                // reset before the outline so the border is drawn whole.
                g.SetClip(p);
                Image im = CarPics.Frame(index, frame);
                // The picture box is at most 62 high with a 1.6 ratio, centred vertically: a card
                // 80 high gets a 99x62 box at y 9, one 40 high gets 51x32 at y 4.
                int h = Math.Min(r.Height - 8, 62);
                int w = (int)(h * 1.6f);
                int y = (r.Height - h) / 2;
                if (im != null)
                {
                    g.DrawImage(im, new Rectangle(4, y, w, h));
                }
                else
                {
                    // Without a picture, ? marks the in-game choice and 3D marks a real car.
                    TextRenderer.DrawText(g, index < 0 ? "?" : "3D", Theme.H(r.Height > 60 ? 22 : 12), new Rectangle(4, y, w, h), Theme.Line, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                g.ResetClip();
                using (Pen pen = new Pen(on ? Theme.Fire : Theme.Line, on ? 2 : 1))
                {
                    g.DrawPath(pen, p);
                }
                // Text starts 10 pixels right of the picture box. Cards taller than 60 put the
                // name in the upper half, aligned to its bottom, with a hint line under it;
                // shorter cards centre the name alone.
                int tx = w + 10;
                TextRenderer.DrawText(g, CarName.ToUpperInvariant(), Theme.H(r.Height > 60 ? 13 : 10), new Rectangle(tx, r.Height > 60 ? 6 : 0, r.Width - tx - 6, r.Height > 60 ? r.Height / 2 + 8 : r.Height), Theme.Text, TextFormatFlags.Left | (r.Height > 60 ? TextFormatFlags.Bottom : TextFormatFlags.VerticalCenter) | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                if (r.Height > 60)
                {
                    TextRenderer.DrawText(g, "CHOOSE CAR >", Theme.H(9.5f), new Rectangle(tx, r.Height / 2 + 18, r.Width - tx - 4, 20), on ? Theme.Fire : Theme.Dim, TextFormatFlags.NoPrefix);
                }
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left)
            {
                Step(-1);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Right)
            {
                Step(1);
                e.Handled = true;
            }
            else
            {
                base.OnKeyDown(e);
            }
        }

        /// <summary>
        /// WinForms normally uses arrow keys to move focus; claiming Left and Right as input keys
        /// delivers them to OnKeyDown here instead.
        /// </summary>
        protected override bool IsInputKey(Keys k)
        {
            return k == Keys.Left || k == Keys.Right || base.IsInputKey(k);
        }
    }

    // picks a car the way the game's own car select does: the image turns, you drag it,
    // or the right stick on the pad. dragging sets the frame and does not touch the
    // selection, so you can look around and still keep what was highlighted.
    internal class CarSelectForm : Form
    {
        private readonly List<string> names;
        private readonly bool allowGame;
        private readonly string who;
        /// <summary>
        /// The pick handed back to the card, read after ShowDialog returns OK; -1 is the in-game
        /// choice.
        /// </summary>
        public int Index;
        /// <summary>
        /// Stage frame counter; it may go negative when turned left, and CarPics.Frame wraps it.
        /// </summary>
        private int frame;
        /// <summary>
        /// Frame at the moment the drag began; the drag offset is applied to this, not to the
        /// running frame.
        /// </summary>
        private int dragFrame;
        /// <summary>
        /// X where a drag on the stage began, or -1 when no drag is under way.
        /// </summary>
        private int dragX = -1;
        /// <summary>
        /// Set by dragging or the right stick, it stops the automatic spin until the car changes.
        /// </summary>
        private bool userTurned;
        /// <summary>
        /// About 30 ticks per second for spin and pad polling.
        /// </summary>
        private readonly Timer tick = new Timer { Interval = 33 };
        private DateTime lastSpin = DateTime.Now;
        /// <summary>
        /// Buttons held on the previous tick. Starting with all bits set means buttons already held
        /// when the picker opens, such as the one that opened it, are not seen as new presses.
        /// </summary>
        private ushort prevPad = 0xFFFF;
        /// <summary>
        /// Time after which a held left or right repeats, alongside the direction being held.
        /// </summary>
        private DateTime navNext;
        private int navDir;
        private readonly LobbyButton select = new LobbyButton("Select", true);
        private readonly LobbyButton back = new LobbyButton("Back", false);
        /// <summary>
        /// Thumbnail rectangles and the car each stands for, rebuilt by every paint so clicks match
        /// what was last drawn.
        /// </summary>
        private readonly List<Tuple<Rectangle, int>> strip = new List<Tuple<Rectangle, int>>();
        private Rectangle stage;
        private Rectangle leftArrow;
        private Rectangle rightArrow;

        public CarSelectForm(List<string> names, int index, bool allowGame, string who)
        {
            this.names = names;
            this.allowGame = allowGame;
            this.who = who;
            Index = index;
            Text = "Choose your car";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(960, 650);
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            KeyPreview = true;
            ShowInTaskbar = false;
            select.Size = new Size(240, 54);
            back.Size = new Size(160, 44);
            select.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            back.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.AddRange(new Control[] { select, back });
            Arrange();
            Resize += delegate { Arrange(); };
            tick.Tick += delegate { Tick(); };
            tick.Start();
            FormClosed += delegate { tick.Dispose(); };
            Shown += delegate { select.Focus(); };
        }

        private void Arrange()
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            // Layout follows the current client size: at 960x650 the stage spans x 160 to 800 from
            // y 64, the arrows sit at x 90 and 814, Select at (696, 578) and Back at (522, 583).
            stage = new Rectangle((w - 640) / 2, 64, 640, 400);
            leftArrow = new Rectangle(stage.X - 70, stage.Y + stage.Height / 2 - 40, 56, 80);
            rightArrow = new Rectangle(stage.Right + 14, stage.Y + stage.Height / 2 - 40, 56, 80);
            select.Location = new Point(w - select.Width - 24, h - select.Height - 18);
            back.Location = new Point(select.Left - back.Width - 14, h - back.Height - 23);
        }

        private int Lo
        {
            get
            {
                return allowGame ? -1 : 0;
            }
        }

        public void TestStep(int d)
        {
            Step(d);
        }

        /// <summary>
        /// Same wrap-around as CarCard.Step. It also clears userTurned, so a new car starts
        /// spinning on its own again.
        /// </summary>
        private void Step(int d)
        {
            int lo = Lo, n = names.Count - lo;
            Index = ((Index - lo + d) % n + n) % n + lo;
            userTurned = false;
            Invalidate();
        }

        private void Tick()
        {
            // when nobody is turning the picture it spins on its own
            if (!userTurned && dragX < 0 && (DateTime.Now - lastSpin).TotalMilliseconds > 95)
            {
                lastSpin = DateTime.Now;
                frame++;
                this.Invalidate(stage);
            }
            // The pad is ignored while another window is active, and the held-button memory is
            // reset so coming back does not turn held buttons into presses.
            if (ActiveForm != this)
            {
                prevPad = 0xFFFF;
                return;
            }
            ushort b = 0;
            float lx = 0, rx = 0;
            // All four XInput slots and every HID pad are merged: buttons are ORed together and
            // each stick axis takes the value farthest from centre.
            for (int i = 0; i < 4; i++)
            {
                HidPads.State st;
                if (HidPads.XInput(i, out st))
                {
                    b |= st.Buttons;
                    if (Math.Abs(st.LX) > Math.Abs(lx))
                    {
                        lx = st.LX;
                    }
                    if (Math.Abs(st.RX) > Math.Abs(rx))
                    {
                        rx = st.RX;
                    }
                }
            }
            foreach (HidPads.Pad p in HidPads.Connected())
            {
                HidPads.State st = p.Get();
                b |= st.Buttons;
                if (Math.Abs(st.LX) > Math.Abs(lx))
                {
                    lx = st.LX;
                }
                if (Math.Abs(st.RX) > Math.Abs(rx))
                {
                    rx = st.RX;
                }
            }
            // The left stick past 0.6 either way counts as the matching d-pad direction.
            if (lx > 0.6f)
            {
                b |= HidPads.Right;
            }
            else if (lx < -0.6f)
            {
                b |= HidPads.Left;
            }
            // the pad is spinning the picture
            if (Math.Abs(rx) > 0.3f)
            {
                userTurned = true;
                // Past the 0.3 dead zone the right stick turns at most one frame per 40
                // milliseconds, faster than the 95 of the automatic spin.
                if ((DateTime.Now - lastSpin).TotalMilliseconds > 40)
                {
                    lastSpin = DateTime.Now;
                    frame += rx > 0 ? 1 : -1;
                    this.Invalidate(stage);
                }
            }
            // Only bits that were up on the last tick count as presses, so holding A or LB acts
            // once.
            ushort pressed = (ushort)(b & ~prevPad);
            prevPad = b;
            // Left wins when both directions are held. A new direction steps at once; holding it
            // repeats after 350 milliseconds and then every 140 until it is let go.
            int dir = (b & HidPads.Left) != 0 ? -1 : (b & HidPads.Right) != 0 ? 1 : 0;
            if (dir == 0)
            {
                navDir = 0;
            }
            else if (dir != navDir || DateTime.Now > navNext)
            {
                navNext = DateTime.Now.AddMilliseconds(dir != navDir ? 350 : 140);
                navDir = dir;
                Step(dir);
            }
            if ((pressed & HidPads.LB) != 0)
            {
                // LB and RB jump five cars at a time in either direction.
                Step(-5);
            }
            if ((pressed & HidPads.RB) != 0)
            {
                Step(5);
            }
            // A or Start selects and B backs out, each through its button so the dialog result is
            // set the same way as a click.
            if ((pressed & (HidPads.A | HidPads.Start)) != 0)
            {
                select.PerformClick();
            }
            if ((pressed & HidPads.B) != 0)
            {
                back.PerformClick();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left)
            {
                Step(-1);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Right)
            {
                Step(1);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                back.PerformClick();
            }
            else if (e.KeyCode == Keys.Enter)
            {
                select.PerformClick();
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Taking Left and Right here stops WinForms from using them to move focus between Select
        /// and Back, so they change car wherever focus is.
        /// </summary>
        protected override bool ProcessDialogKey(Keys k)
        {
            if (k == Keys.Left || k == Keys.Right)
            {
                Step(k == Keys.Left ? -1 : 1);
                return true;
            }
            return base.ProcessDialogKey(k);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Wheel up goes to the previous car, wheel down to the next.
            Step(e.Delta > 0 ? -1 : 1);
        }

        /// <summary>
        /// Hits are checked in order: arrows, then the stage (start of a drag), then the thumbnail
        /// strip.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (leftArrow.Contains(e.Location))
            {
                Step(-1);
                return;
            }
            if (rightArrow.Contains(e.Location))
            {
                Step(1);
                return;
            }
            if (stage.Contains(e.Location))
            {
                dragX = e.X;
                dragFrame = frame;
                userTurned = true;
                return;
            }
            foreach (Tuple<Rectangle, int> t in strip)
            {
                if (t.Item1.Contains(e.Location))
                {
                    Index = t.Item2;
                    userTurned = false;
                    Invalidate();
                    return;
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragX >= 0)
            {
                // Every 20 pixels of drag moves one frame, opposite to the mouse: starting at
                // frame 10, dragging 65 right gives 10 - 3 = 7 and 65 left gives 13.
                frame = dragFrame - (e.X - dragX) / 20;
                Invalidate(stage);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Any release ends the drag; userTurned stays set, so the picture holds the frame it
            // was left at.
            dragX = -1;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (stage.Contains(e.Location))
            {
                select.PerformClick();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            int w = ClientSize.Width, h = ClientSize.Height;
            using (Pen p = new Pen(Theme.Fire, 2))
            {
                g.DrawRectangle(p, 1, 1, w - 3, h - 3);
            }
            TextRenderer.DrawText(g, "CHOOSE YOUR CAR", Theme.H(26), new Point(24, 14), Theme.Text);
            if (who.Length > 0)
            {
                TextRenderer.DrawText(g, who.ToUpperInvariant(), Theme.H(14), new Rectangle(0, 22, w - 24, 30), Theme.Fire, TextFormatFlags.Right);
            }
            using (System.Drawing.Drawing2D.GraphicsPath prs = Theme.Round(stage, 12))
            {
                using (SolidBrush b = new SolidBrush(Theme.Panel))
                {
                    g.FillPath(b, prs);
                }
            }
            // Without a picture the stage shows text, worded differently for the in-game choice.
            Image im = CarPics.Frame(Index, frame);
            if (im != null)
            {
                g.DrawImage(im, stage);
            }
            else
            {
                string msg = Index < 0 ? "The car you last picked in the game's own menus" : "No picture of this car";
                TextRenderer.DrawText(g, msg, Theme.B(12, FontStyle.Regular), new Rectangle(stage.X + 30, stage.Y + stage.Height / 2 - 60, stage.Width - 60, 60), Theme.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            }
            Tuple<Rectangle, string>[] arrows = new[] { Tuple.Create(leftArrow, "<"), Tuple.Create(rightArrow, ">") };
            foreach (Tuple<Rectangle, string> a in arrows)
            {
                using (System.Drawing.Drawing2D.GraphicsPath pp = Theme.Round(a.Item1, 10))
                {
                    using (SolidBrush b = new SolidBrush(Theme.Panel2))
                    {
                        g.FillPath(b, pp);
                    }
                }
                TextRenderer.DrawText(g, a.Item2, Theme.H(30), a.Item1, Theme.Fire, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            string nm = Index < 0 ? "LAST CAR YOU PICKED IN THE GAME" : names[Index].ToUpperInvariant();
            TextRenderer.DrawText(g, nm, Theme.H(28), new Rectangle(0, stage.Bottom + 8, w, 44), Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            if (Index >= 0)
            {
                // The counter is 1-based, so index 0 of 12 cars reads 1 / 12; it is left out for
                // the in-game choice.
                TextRenderer.DrawText(g, (Index + 1) + " / " + names.Count, Theme.B(11, FontStyle.Regular), new Rectangle(0, stage.Bottom + 50, w, 20), Theme.Dim, TextFormatFlags.HorizontalCenter);
            }
            strip.Clear();
            int tw = 88, th = 55, midy = h - th - 16;
            // Five thumbnails for offsets -2 to 2 around the pick, wrapping as Step does; the
            // middle one is the pick itself and gets the highlight colour. Slots are 96 pixels
            // apart from x 24, so the middle one starts at x 216.
            for (int d = -2; d <= 2; d++)
            {
                int n = names.Count - Lo;
                int i = ((Index - Lo + d) % n + n) % n + Lo;
                Rectangle t = new Rectangle(24 + (d + 2) * (tw + 8), midy, tw, th);
                strip.Add(Tuple.Create(t, i));
                using (System.Drawing.Drawing2D.GraphicsPath pp = Theme.Round(t, 6))
                {
                    using (SolidBrush b = new SolidBrush(d == 0 ? Theme.Pick : Theme.Panel))
                    {
                        g.FillPath(b, pp);
                    }
                }
                // Thumbnails always show frame 0 and do not spin.
                Image ti = CarPics.Frame(i, 0);
                if (ti != null)
                {
                    g.DrawImage(ti, Rectangle.Inflate(t, -2, -2));
                }
                else
                {
                    TextRenderer.DrawText(g, i < 0 ? "?" : i < names.Count ? names[i] : "", Theme.B(8, FontStyle.Regular), t, Theme.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }
            }
            TextRenderer.DrawText(g, "< >  car     drag / right stick  turn it     LB RB  jump     A  select     B  back", Theme.B(9, FontStyle.Regular), new Rectangle(560, midy - 22, w - 584, 20), Theme.Dim, TextFormatFlags.Right);
        }
    }
}
