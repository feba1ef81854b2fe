using System.Drawing;
using System.Windows.Forms;

namespace TMVFANMP {
    // The licence window that About's "View license" opens.
    static class License {
        const string Words = "Copyright (c) 2026 Alex (dorlelia). All rights reserved. TMVFANMP is proprietary software.\n\n" +
            "Reverse engineering, decompiling, disassembling, modifying, extracting the source code or reuploading\n" +
            "TMVFANMP is strictly prohibited without written permission.";

        public static void Show(IWin32Window owner, bool accept) {
            using (var f = new Form { Text = "TMVFANMP - License", ClientSize = new Size(700, 220), FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Panel, MaximizeBox = false, MinimizeBox = false }) {
                var head = UI.Head("License", 16, 14);
                var text = UI.L(Words, 10.5f, Theme.Text); text.Location = new Point(16, 44);
                var close = new LobbyButton("Close", true) { Location = new Point(570, 168), Width = 114, Height = 36 };
                close.Click += (s, e) => f.Close();
                f.Controls.AddRange(new Control[] { head, text, close });
                f.ShowDialog(owner);
            }
        }
    }
}
