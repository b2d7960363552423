/*
 * Combo box that paints over its own text area in the surface colour after the normal drawing,
 * then draws the selected item through Ui.Item, or a placeholder when nothing is selected.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace RealFat32 {
    sealed class DarkComboBox : ComboBox {
        protected override void WndProc(ref Message m) {
            base.WndProc(ref m);
            if ((m.Msg==0x317 || m.Msg==0x318) && m.WParam!=IntPtr.Zero) {
                // The rightmost 22 pixels are left uncovered.
                using(Graphics g=Graphics.FromHdc(m.WParam)){using(SolidBrush b=new SolidBrush(Ui.Surface)){Rectangle r=new Rectangle(2,2,Width-22,Height-4);
                g.FillRectangle(b,r);string text=SelectedItem==null?Ui.T("Selecciona una unidad…"):Ui.Item(SelectedItem);r.X+=5;r.Width-=8;TextRenderer.DrawText(g,text,Font,r,Ui.Text,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);}}
            }
        }
    }
}
