/*
 * Builds two fixed-size modal dialogs in code. The about box shows the release display text and
 * has a button that opens the repository's releases page with the system handler. The update
 * prompt shows a release's version and notes and returns Yes or No through DialogResult, so the
 * caller decides what to do.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace RealFat32 {
sealed class AboutForm : Form {
 public AboutForm() {
  Text=Ui.T("Acerca de");ClientSize=new Size(420,250);Font=new Font("Segoe UI",10F);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;
  var changes=new Button{Text=Ui.T("Historial de cambios"),Location=new Point(24,190),Size=new Size(220,36)};
  var close=new Button{Text=Ui.T("Cerrar"),Location=new Point(276,190),Size=new Size(120,36),DialogResult=DialogResult.OK};
  // A Win32Exception from Process.Start is swallowed, so a failed launch leaves the dialog open
  // instead of crashing.
  changes.Click+=delegate{try{System.Diagnostics.Process.Start("https://github.com/"+ReleaseInfo.Repository+"/releases");}catch(System.ComponentModel.Win32Exception){}};
  // Close serves as both accept and cancel button, so Enter and Escape both dismiss with OK.
  Controls.AddRange(new Control[]{new Label{Text="RealFat32",Font=new Font("Segoe UI",16F,FontStyle.Bold),Location=new Point(24,18),AutoSize=true},new Label{Text=ReleaseInfo.Display,Location=new Point(24,62),AutoSize=true},
   new Label{Text=Ui.T("Creada por Alex Doe"),Location=new Point(24,102),AutoSize=true},new Label{Text=Ui.T("Empresa: Northwind Labs"),Location=new Point(24,132),AutoSize=true},changes,close});AcceptButton=CancelButton=close;Ui.Apply(this);}
}
sealed class UpdatePrompt : Form {
 public UpdatePrompt(UpdateRelease release) {
  Text=Ui.T("Actualización de RealFat32");ClientSize=new Size(480,330);Font=new Font("Segoe UI",10F);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;
  // Enter maps to Yes and Escape to No through AcceptButton and CancelButton below.
  var yes=new Button{Text=Ui.T("Sí"),Location=new Point(316,274),Size=new Size(140,36),DialogResult=DialogResult.Yes};var no=new Button{Text=Ui.T("No"),Location=new Point(24,274),Size=new Size(140,36),DialogResult=DialogResult.No};
  // Null notes become empty; line endings go first to LF and then to CRLF, so lone LFs and
  // existing CRLFs both end as single CRLFs, which a multiline TextBox needs to break lines.
  Controls.AddRange(new Control[]{new Label{Text=Ui.T("Hay una nueva actualización. ¿Actualizar?"),Font=new Font("Segoe UI",11F,FontStyle.Bold),Location=new Point(24,18),AutoSize=true},new Label{Text=release.Version.Value,Location=new Point(24,50),AutoSize=true},
   new TextBox{Text=(release.Notes??"").Replace("\r\n","\n").Replace("\n","\r\n"),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Location=new Point(24,80),Size=new Size(432,150)},
   new Label{Text=Ui.T("Se cerrará y reiniciará la aplicación."),Location=new Point(24,240),AutoSize=true},yes,no});AcceptButton=yes;CancelButton=no;Ui.Apply(this);}
}
}
