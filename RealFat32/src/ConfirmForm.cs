/*
 * Shows a warning before a volume is formatted, with its model, size, disk number and current
 * label, and keeps the confirm button disabled for three seconds after the dialog appears. A 50 ms
 * timer recounts the remaining seconds and relabels the button. The click handler checks the same
 * clock again before returning OK.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
namespace RealFat32 {
    sealed class ConfirmForm : Form {
        readonly Func<double> elapsedSeconds;
        readonly Button yes;
        readonly Timer timer=new Timer{Interval=50};
        readonly Stopwatch elapsed=new Stopwatch();
        public ConfirmForm(Volume v, Func<double> testClock=null) {
            // The optional clock lets tests control time; by default it reads the stopwatch, which
            // starts only in the Shown handler.
            elapsedSeconds=testClock??(()=>elapsed.Elapsed.TotalSeconds);
            Text=Ui.T("Confirmar formato de ")+v.Letter; ClientSize=new Size(560,300);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;
            Font=new Font("Segoe UI",10);
            Label warning=new Label{Name="warning",Text=Ui.T("Se eliminarán TODOS los archivos de ")+v.Letter+"\n\n"+v.Model+" · "+Volume.Human(v.Size)+" · "+Ui.T("Disco")+" "+v.Disk+"\n"+Ui.T("Etiqueta actual: ")+(string.IsNullOrEmpty(v.Label)?Ui.T("Sin etiqueta"):v.Label)+"\n\n"+Ui.T("Comprueba la unidad. El botón se habilitará después de 3 segundos."),Location=new Point(24,22),Size=new Size(512,177)};
            yes=new Button{Name="confirmFormat",Text=Ui.T("Formatear")+" (3)",Location=new Point(304,226),Size=new Size(232,44),Enabled=false};
            Button no=new Button{Text=Ui.T("Cancelar"),Location=new Point(24,226),Size=new Size(140,44),DialogResult=DialogResult.Cancel};
            yes.Click+=(s,e)=>{if(yes.Enabled && elapsedSeconds()>=3){DialogResult=DialogResult.OK;Close();}};
            // Seconds left round up: at 0.4 s, ceil(2.6) shows "(3)"; at 2.01 s, ceil(0.99) shows
            // "(1)". Only from 3 s does the count reach 0, which enables the button and stops the
            // timer.
            timer.Tick+=(s,e)=>{int left=Math.Max(0,(int)Math.Ceiling(3-elapsedSeconds()));yes.Text=Ui.T("Formatear")+(left>0?" ("+left+")":"");yes.Enabled=left==0;if(yes.Enabled)timer.Stop();};
            // Focus goes to Cancel, so a key press lands there rather than on the confirm button.
            Shown+=(s,e)=>{elapsed.Start();timer.Start();no.Focus();};
            CancelButton=no;Controls.AddRange(new Control[]{warning,yes,no});Ui.Apply(this);yes.BackColor=Color.FromArgb(179,48,61);yes.ForeColor=Color.White;yes.UseVisualStyleBackColor=false;
        }
        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
    }
}
