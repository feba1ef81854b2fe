using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HidSharp;
using HidSharp.Reports;

namespace TMVFANMP {
    // The controllers the launcher reads: XInput slots (Xbox pads) and HID game controllers
    // (PlayStation, Switch Pro and generic pads), each turned into XInput's button layout.
    static class HidPads {
        // XInput's button bits, which CarSelectForm tests too
        internal const ushort Up = 0x1, Down = 0x2, Left = 0x4, Right = 0x8, Start = 0x10, Back = 0x20, LThumb = 0x40, RThumb = 0x80,
                     LB = 0x100, RB = 0x200, A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000;

        // Sticks run from -1 to 1, up positive.
        public struct State {
            public ushort Buttons;
            public float LX, LY, RX;
        }

        // The pad in XInput slot 0-3; false when the slot is empty or xinput1_4.dll can't be loaded.
        public static bool XInput(int slot, out State st) {
            st = new State();
            try {
                Core.XState x;
                if (Core.XInputGetState(slot, out x) != 0) return false;
                st = new State { Buttons = x.Buttons, LX = x.LX / 32767f, LY = x.LY / 32767f, RX = x.RX / 32767f };
                return true;
            } catch { return false; }
        }

        public class Pad {
            public readonly string Kind, Name;
            readonly ReportDescriptor desc;    // only generic pads are read through their descriptor
            State state;

            internal Pad(string kind, string name, ReportDescriptor desc) { Kind = kind; Name = name; this.desc = desc; }

            // the latest state
            public State Get() { lock (this) return state; }
            internal void Take(byte[] report) { State s = Decode(report); lock (this) state = s; }

            // One input report (byte 0 is the report id) as XInput's layout.
            internal State Decode(byte[] r) {
                switch (Kind) {
                    // DualShock 4: report 0x01 over USB, 0x11 over Bluetooth (2 bytes further on)
                    case "ps4": { int o = r[0] == 0x11 ? 3 : 1; return Sony(r, o, o + 4); }
                    // DualSense: report 0x01 over USB, 0x31 over Bluetooth (1 byte further on)
                    case "ps5": { int o = r[0] == 0x31 ? 2 : 1; return Sony(r, o, o + 7); }
                    case "switch": return r[0] == 0x3F ? SwitchSimple(r) : SwitchFull(r);
                    default: return Generic(r);
                }
            }

            // sticks at o (LX, LY, RX, RY), then the d-pad and face byte at b and the shoulder byte after it
            static State Sony(byte[] r, int o, int b) {
                int face = r[b], sh = r[b + 1];
                ushort k = Hat(face & 0x0F);
                if ((face & 0x10) != 0) k |= X; if ((face & 0x20) != 0) k |= A;       // square, cross
                if ((face & 0x40) != 0) k |= B; if ((face & 0x80) != 0) k |= Y;       // circle, triangle
                if ((sh & 0x01) != 0) k |= LB; if ((sh & 0x02) != 0) k |= RB;
                if ((sh & 0x10) != 0) k |= Back; if ((sh & 0x20) != 0) k |= Start;    // share / create, options
                if ((sh & 0x40) != 0) k |= LThumb; if ((sh & 0x80) != 0) k |= RThumb;
                return new State { Buttons = k, LX = Axis(r[o], 255), LY = -Axis(r[o + 1], 255), RX = Axis(r[o + 2], 255) };
            }

            // Switch Pro's full report 0x30; the buttons go by place, so Nintendo's B (bottom) is XInput's A.
            static State SwitchFull(byte[] r) {
                int right = r[3], mid = r[4], left = r[5];
                ushort k = 0;
                if ((right & 0x04) != 0) k |= A; if ((right & 0x08) != 0) k |= B;
                if ((right & 0x01) != 0) k |= X; if ((right & 0x02) != 0) k |= Y;
                if ((right & 0x40) != 0) k |= RB; if ((left & 0x40) != 0) k |= LB;
                if ((mid & 0x01) != 0) k |= Back; if ((mid & 0x02) != 0) k |= Start;
                if ((mid & 0x08) != 0) k |= LThumb; if ((mid & 0x04) != 0) k |= RThumb;
                if ((left & 0x02) != 0) k |= Up; if ((left & 0x01) != 0) k |= Down;
                if ((left & 0x08) != 0) k |= Left; if ((left & 0x04) != 0) k |= Right;
                // 12-bit sticks, packed; up is positive already
                return new State { Buttons = k, LX = Axis(r[6] | (r[7] & 0x0F) << 8, 4095), LY = Axis(r[7] >> 4 | r[8] << 4, 4095),
                    RX = Axis(r[9] | (r[10] & 0x0F) << 8, 4095) };
            }

            // Switch Pro's simple report 0x3F (Bluetooth, before it is switched to full reports)
            static State SwitchSimple(byte[] r) {
                int b1 = r[1], b2 = r[2];
                ushort k = Hat(r[3]);
                if ((b1 & 0x01) != 0) k |= A; if ((b1 & 0x02) != 0) k |= B;
                if ((b1 & 0x04) != 0) k |= X; if ((b1 & 0x08) != 0) k |= Y;
                if ((b1 & 0x10) != 0) k |= LB; if ((b1 & 0x20) != 0) k |= RB;
                if ((b2 & 0x01) != 0) k |= Back; if ((b2 & 0x02) != 0) k |= Start;
                if ((b2 & 0x04) != 0) k |= LThumb; if ((b2 & 0x08) != 0) k |= RThumb;
                return new State { Buttons = k, LX = Axis(r[4] | r[5] << 8, 65535), LY = -Axis(r[6] | r[7] << 8, 65535), RX = Axis(r[8] | r[9] << 8, 65535) };
            }

            // Any other pad, read through its report descriptor: buttons 1-10, the hat, X/Y and Z or Rx.
            State Generic(byte[] r) {
                var st = new State();
                Report report;
                if (desc == null || !desc.TryGetReport(ReportType.Input, r[0], out report)) return st;
                ushort[] map = { A, B, X, Y, LB, RB, Back, Start, LThumb, RThumb };
                foreach (DeviceItem item in desc.DeviceItems) {
                    var p = item.CreateDeviceItemInputParser();
                    if (!p.TryParseReport(r, 0, report)) continue;
                    for (int i = 0; i < p.ValueCount; i++) {
                        DataValue v = p.GetValue(i);
                        uint u = v.Usages.FirstOrDefault();
                        int page = (int)(u >> 16), id = (int)(u & 0xFFFF);
                        if (page == 9 && id >= 1 && id <= map.Length && v.GetLogicalValue() != 0) st.Buttons |= map[id - 1];
                        else if (page != 1) continue;
                        else if (id == 0x39) st.Buttons |= Hat(v.GetLogicalValue() - v.DataItem.LogicalMinimum);
                        else if (id == 0x30) st.LX = (float)v.GetScaledValue(-1, 1);
                        else if (id == 0x31) st.LY = -(float)v.GetScaledValue(-1, 1);
                        else if (id == 0x32 || id == 0x33) st.RX = (float)v.GetScaledValue(-1, 1);
                    }
                }
                return st;
            }

            // a hat switch, 0 = up, clockwise in eighths; anything else is released
            static ushort Hat(int h) {
                ushort[] dirs = { Up, Up | Right, Right, Down | Right, Down, Down | Left, Left, Up | Left };
                return h >= 0 && h < 8 ? dirs[h] : (ushort)0;
            }
            static float Axis(int v, int max) { return (v - max / 2f) / (max / 2f); }
        }

        static readonly Dictionary<string, Pad> pads = new Dictionary<string, Pad>();
        static bool running;

        // Starts watching for HID game controllers, once, in the background.
        public static void Run() {
            lock (pads) { if (running) return; running = true; }
            new Thread(Watch) { IsBackground = true, Name = "HidPads" }.Start();
        }

        public static Pad[] Connected() { lock (pads) return pads.Values.ToArray(); }

        // What kind a pad is, by its maker and product; Xbox pads are XInput's.
        internal static string KindOf(int vendor, int product) {
            if (vendor == 0x054C) return product == 0x0CE6 || product == 0x0DF2 ? "ps5" : "ps4";
            if (vendor == 0x057E) return "switch";
            return vendor == 0x045E ? null : "generic";
        }

        static void Watch() {
            while (true) {
                try {
                    foreach (HidDevice d in DeviceList.Local.GetHidDevices()) {
                        lock (pads) if (pads.ContainsKey(d.DevicePath)) continue;
                        string kind = KindOf(d.VendorID, d.ProductID);
                        ReportDescriptor desc;
                        try { desc = d.GetReportDescriptor(); } catch { continue; }
                        // joysticks and gamepads only
                        if (kind == null || !desc.DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => u == 0x00010004 || u == 0x00010005))) continue;
                        string name; try { name = d.GetProductName(); } catch { name = kind; }
                        var pad = new Pad(kind, name, desc);
                        HidStream s;
                        if (!d.TryOpen(out s)) continue;
                        lock (pads) pads[d.DevicePath] = pad;
                        new Thread(() => Read(d.DevicePath, s, pad)) { IsBackground = true }.Start();
                    }
                } catch { }
                Thread.Sleep(1000);
            }
        }

        static void Read(string path, HidStream s, Pad pad) {
            s.ReadTimeout = Timeout.Infinite;
            try { using (s) while (true) pad.Take(s.Read()); }
            catch { }
            lock (pads) pads.Remove(path);    // unplugged
        }
    }
}
