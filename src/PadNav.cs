using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TMVFANMP
{
    // Makes a launcher page drivable with a gamepad.
    //
    // Reads the pads through HidPads and drives the form itself: the d-pad or stick walks the page,
    // A presses the thing under focus, the shoulders switch pages, Start presses the page's big button.
    internal class PadNav
    {
        private readonly Form form;
        private readonly Func<Control> page;
        private readonly Action<int> switchPage;
        private readonly Action<string> hint;
        /// <summary>
        /// 33 ms gives about 30 polls a second.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 33 };

        private ushort prev;
        private string family = "";
        private string hinted = "";
        private int navDir;
        private DateTime navNext;

        public PadNav(Form form, Func<Control> page, Action<int> switchPage, Action<string> hint)
        {
            this.form = form;
            this.page = page;
            this.switchPage = switchPage;
            this.hint = hint;
            HidPads.Run();
            // An exception from one tick is dropped so the timer keeps running and the next tick
            // polls as normal.
            timer.Tick += (s, e) => { try { Tick(); } catch { } };
            timer.Start();
            // Stops the polling once the form is gone.
            form.FormClosed += (s, e) => timer.Dispose();
        }

        // One bit per button. Only the ones the pages use, and only pressed-edges, so
        // holding A does not fire a click 30 times a second.
        // A = activate, B = close an open list, Start = the lobby's primary action.
        const ushort Up = 1 << 0, Down = 1 << 1, Left = 1 << 2, Right = 1 << 3, Start = 1 << 4,
                     LB = 1 << 8, RB = 1 << 9, A = 1 << 12, B = 1 << 13;

        private ushort Read(out string fam)
        {
            ushort b = 0;
            fam = null;
            float lx = 0, ly = 0;
            // Pads in all four XInput slots and every HID pad are merged: any pad can drive the
            // page, and each stick axis keeps the value with the largest magnitude.
            for (int i = 0; i < 4; i++)
            {
                HidPads.State st;
                if (!HidPads.XInput(i, out st)) continue;
                // The family is taken from the last pad with input this poll, so a HID pad read
                // below wins over an XInput one. Beyond 0.5 the stick sets the family but does not
                // move until 0.6.
                if (st.Buttons != 0 || Math.Abs(st.LX) > 0.5f || Math.Abs(st.LY) > 0.5f) fam = "xbox";
                b |= st.Buttons;
                if (Math.Abs(st.LX) > Math.Abs(lx)) lx = st.LX;
                if (Math.Abs(st.LY) > Math.Abs(ly)) ly = st.LY;
            }
            foreach (var pd in HidPads.Connected())
            {
                HidPads.State st = pd.Get();
                if (st.Buttons != 0 || Math.Abs(st.LX) > 0.5f || Math.Abs(st.LY) > 0.5f) fam = pd.Kind;
                b |= st.Buttons;
                if (Math.Abs(st.LX) > Math.Abs(lx)) lx = st.LX;
                if (Math.Abs(st.LY) > Math.Abs(ly)) ly = st.LY;
            }
            // Past 0.6 the stick sets the same bits as the d-pad, so everything below treats the
            // two as one input.
            if (ly > 0.6f) b |= Up; else if (ly < -0.6f) b |= Down;
            if (lx > 0.6f) b |= Right; else if (lx < -0.6f) b |= Left;
            return b;
        }

        private void Tick()
        {
            // Setting every bit makes buttons still held when the form is reactivated count as
            // already down, so they must be released and pressed again.
            if (Form.ActiveForm != form) { prev = ushort.MaxValue; return; }
            ushort b = Read(out string fam);
            // With no input this poll the last known family stays, and so does its hint.
            if (fam != null) family = fam;
            // Only bits that were up last tick count as pressed. With prev = A and b = A|Down,
            // press is Down.
            ushort press = (ushort)(b & ~prev);
            prev = b;

            // The hint is sent again only when a press comes from a different family than the one
            // last hinted.
            if (press != 0 && family != hinted)
            {
                hinted = family;
                hint(Hint(family));
            }

            // The sticks and the d-pad repeat; the face buttons and the shoulders do not.
            int dir = (b & Up) != 0 ? 1 : (b & Down) != 0 ? 2 : (b & Left) != 0 ? 3 : (b & Right) != 0 ? 4 : 0;
            // Releasing resets the repeat, so the next push moves at once.
            if (dir == 0) navDir = 0;
            else if (dir != navDir || DateTime.UtcNow > navNext)
            {
                // A new direction moves at once, waits 380 ms before repeating, then repeats every
                // 130 ms while held.
                navNext = DateTime.UtcNow.AddMilliseconds(dir != navDir ? 380 : 130);
                navDir = dir;
                Move(dir);
            }

            // The page is switched first so FocusFirst lands on the new page.
            if ((press & LB) != 0) { switchPage(-1); FocusFirst(); }
            if ((press & RB) != 0) { switchPage(1); FocusFirst(); }
            if ((press & A) != 0) Activate();
            if ((press & B) != 0)
            {
                var cb = form.ActiveControl as ComboBox;
                if (cb != null && cb.DroppedDown) cb.DroppedDown = false;
            }
            // Start is the lobby's big button.
            if ((press & Start) != 0)
            {
                // This is the first primary button in reading order. Nothing happens if the page
                // shows none.
                var lb = Items().OfType<LobbyButton>().FirstOrDefault(x => x.Primary);
                if (lb != null) { lb.Focus(); lb.PerformClick(); }
            }
        }

        // What the buttons are called depends on the family of pad in use.
        public static string Hint(string fam)
        {
            // Any other family, including "xbox" and unknown kinds, gets the Xbox names.
            bool ps = fam == "ps4" || fam == "ps5", sw = fam == "switch";
            string shoulders = ps ? "L1 / R1" : sw ? "L / R" : "LB / RB";
            string a = ps ? "Cross" : sw ? "B" : "A";
            string b = ps ? "Circle" : sw ? "A" : "B";
            string plus = ps ? "Options" : sw ? "Plus" : "Start";
            return $"Controller: {shoulders} = pages   d-pad = move / change   {a} = select   {b} = close list   {plus} = the big button";
        }

        // Everything on the page someone can land on, in the order it reads down the page
        // and then across. Page controls, not form controls: the footer is the same on every page.
        private List<Control> Items()
        {
            var list = new List<Control>();
            void Walk(Control c)
            {
                foreach (Control k in c.Controls)
                {
                    // A hidden or disabled control is skipped along with everything inside it.
                    if (!k.Visible || !k.Enabled) continue;
                    // These types are leaves: their children are never walked. Every other control
                    // is walked into as a container.
                    if (k is LobbyButton || k is TextBox || k is ComboBox || k is CheckBox
                        || k is NumericUpDown || k is ListView) list.Add(k);
                    else Walk(k);
                }
            }
            Control pg = page();
            if (pg != null) Walk(pg);
            // Tops in the same 14-pixel band count as one row, ordered left to right. Tops at 100
            // and 110 share band 7, but 111 and 112 fall in bands 7 and 8.
            return list.OrderBy(x => x.PointToScreen(Point.Empty).Y / 14).ThenBy(x => x.PointToScreen(Point.Empty).X).ToList();
        }

        private Control Current(List<Control> items)
        {
            Control c = form.ActiveControl;
            while (c != null && !items.Contains(c)) c = c.Parent;
            return c;
        }

        private void FocusFirst()
        {
            var items = Items();
            if (items.Count > 0) Select(items[0]);
        }

        // Focus alone is not enough: the control may sit outside the visible part of a scrolling page.
        private static void Select(Control c)
        {
            c.Focus();
            var s = c.Parent as ScrollableControl;
            if (s != null && s.AutoScroll) s.ScrollControlIntoView(c);
            // Not just c.Parent: a button or text box can sit one panel down.
            for (Control p = c.Parent; p != null; p = p.Parent)
                if (p is ScrollableControl sc && sc.AutoScroll) { sc.ScrollControlIntoView(c); break; }
        }

        private void Move(int dir)
        {
            var items = Items();
            if (items.Count == 0) return;
            Control cur = Current(items);
            // With nothing of the page focused, the first push only lands on the first item.
            if (cur == null) { Select(items[0]); return; }
            int i = items.IndexOf(cur);

            // An open list: up and down move through it.
            if (cur is ComboBox cb && cb.DroppedDown && (dir == 1 || dir == 2)) { Step(cb, dir == 1 ? -1 : 1); return; }

            // A list view: up and down move through its rows.
            if (cur is ListView lv && (dir == 1 || dir == 2) && lv.Items.Count > 0)
            {
                // With no row selected this starts from -1, so Down picks row 0 and Up falls
                // through.
                int rn = (lv.SelectedIndices.Count > 0 ? lv.SelectedIndices[0] : -1) + (dir == 1 ? -1 : 1);
                // Past the first or last row, Up and Down fall through and leave the list for the
                // neighbouring control.
                if (rn >= 0 && rn < lv.Items.Count)
                {
                    lv.Items[rn].Selected = true; lv.Items[rn].Focused = true; lv.EnsureVisible(rn);
                    return;
                }
            }

            if (dir == 3 || dir == 4)
            {
                int s = dir == 3 ? -1 : 1;
                if (cur is ComboBox c2) { Step(c2, s); return; }
                if (cur is CarCard cc) { cc.Step(s); return; }
                // Kept within Minimum and Maximum.
                if (cur is NumericUpDown n) { n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, n.Value + s * n.Increment)); return; }
            }

            // Up and Left go back, Down and Right go forward, wrapping at both ends.
            int j = dir == 1 || dir == 3 ? i - 1 : i + 1;
            if (j < 0) j = items.Count - 1; else if (j >= items.Count) j = 0;
            Select(items[j]);
        }

        private static void Step(ComboBox c, int d)
        {
            if (c.Items.Count == 0) return;
            // Clamps rather than wraps. From SelectedIndex -1, either direction lands on 0.
            c.SelectedIndex = Math.Max(0, Math.Min(c.Items.Count - 1, c.SelectedIndex + d));
        }

        private void Activate()
        {
            var items = Items();
            Control cur = Current(items);
            // With nothing of the page focused, A only focuses the first item.
            if (cur == null) { if (items.Count > 0) Select(items[0]); return; }
            if (cur is LobbyButton lb) { lb.PerformClick(); return; }
            if (cur is CheckBox ck) { ck.Checked = !ck.Checked; return; }
            if (cur is ComboBox cb) { cb.DroppedDown = !cb.DroppedDown; return; }
            // First A with nothing selected picks the first row; after that A sends Enter.
            if (cur is ListView lv)
            {
                if (lv.SelectedItems.Count == 0 && lv.Items.Count > 0) lv.Items[0].Selected = true;
                else SendKeys.Send("{ENTER}");
                return;
            }
            // A on a text box brings up the on-screen keyboard.
            if (cur is TextBox)
            {
                // If the keyboard cannot be started, A does nothing.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("osk.exe") { UseShellExecute = true })?.Dispose(); } catch { }
                return;
            }
        }
    }
}
