/*
 * A Panel that draws a one-pixel border by padding its children inside a scrollbar-coloured
 * background.
 */
using System.Drawing;
using System.Windows.Forms;

namespace splisti {
    class BorderPanel: Panel {
        // コンストラクタ
        public BorderPanel() {
            this.BorderStyle = BorderStyle.None;
            this.BackColor = SystemColors.ScrollBar;
            this.Padding = new System.Windows.Forms.Padding(1);
        }
    }
}
