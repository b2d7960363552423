/*
 * Entry point that exports assets, renders a dialog or the main window to an image file, or runs
 * the main window interactively after loading preferences. It also holds release metadata and a
 * parser and ordering for version strings with alpha, beta and rc stages. The animated success
 * dialog draws everything from one elapsed-seconds value, so the animation can be frozen at any
 * moment for a capture.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace RealFat32 {
    static class Program {
        [STAThread] static void Main(string[] args) {
            Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            // Asset export exits before preferences are loaded or any window is created.
            if(args.Length==2&&args[0]=="--export-assets"){Brand.Export(args[1]);return;}
            Preferences.Load(Preferences.DefaultPath,null);
            // Capture modes need a second argument, the output image path. "--night", "--lang=en"
            // or "--lang=pt" may appear in any position; without a language flag, Spanish is used.
            bool capture=args.Length>=2 && (args[0]=="--screenshot" || args[0]=="--success-screenshot" || args[0]=="--confirm-screenshot");
            if(capture) {
                Ui.Night=Array.IndexOf(args,"--night")>=0;Ui.Language="es";
                foreach(string arg in args) if(arg=="--lang=en")Ui.Language="en"; else if(arg=="--lang=pt")Ui.Language="pt";
                // The two dialog modes build their form around a fixed sample volume or drive
                // letter, render it once and return without starting a message loop.
                if(args[0]!="--screenshot") {
                    using(Form form=args[0]=="--success-screenshot" ? new SuccessForm("E:",true) : new ConfirmForm(new Volume{Letter="E:",Model="USB Flash Drive",Size=68719476736,Label="USB",Disk=2})) {
                        form.Show();
                        // Pinning the success animation at 1.1 s shows the completed ring and
                        // check mark with confetti still in flight.
                        if(form is SuccessForm success) success.PreviewAt(1.1);
                        Application.DoEvents();Capture(form,args[1]);return;
                    }
                }
            }
            // "--screenshot" falls through to here and gets the main window in demo mode.
            bool demo=args.Length>0&&(args[0]=="--demo"||args[0]=="--screenshot");
            using(var form=new MainForm(demo)){
                if(capture){form.Show();form.SetDemo();Application.DoEvents();Capture(form,args[1]);}
                else Application.Run(form);
            }
        }
        /// <summary>
        /// Renders the whole window at its current size and saves it to the path resolved against
        /// the working directory.
        /// </summary>
        static void Capture(Form form,string path){using(Bitmap shot=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(shot,new Rectangle(0,0,form.Width,form.Height));shot.Save(Path.GetFullPath(path));}}
    }
    static class ReleaseInfo {
        public const string Version="0.3.0-alpha.1";
        public static string Channel { get { return "Alpha"; } }
        public static string Display { get { return Version + " · " + Channel; } }
        public const string Repository="melvinex/RealFat32";
        public const string Company="MelviNex";
        public const string Author="Sample Developer";
    }
    sealed class ReleaseVersion : IComparable<ReleaseVersion> {
        public int Major,Minor,Patch,Stage,Sequence;public string Value;
        public static ReleaseVersion Parse(string value) {
            // Accepts an optional leading "v", three numbers without leading zeros, and an
            // optional "-alpha.N", "-beta.N" or "-rc.N" suffix. Anything else, including a number
            // too large for int, returns null.
            var match=System.Text.RegularExpressions.Regex.Match(value??"","^v?(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)(?:-(alpha|beta|rc)\\.(0|[1-9][0-9]*))?$");
            int major,minor,patch,sequence = 0;
            if(!match.Success || !int.TryParse(match.Groups[1].Value,out major) || !int.TryParse(match.Groups[2].Value,out minor) || !int.TryParse(match.Groups[3].Value,out patch) ||
                (match.Groups[4].Success && !int.TryParse(match.Groups[5].Value,out sequence))) return null;
            // For example, "v1.2.3-beta.4" parses to 1, 2, 3, stage 1, 4 with Value
            // "1.2.3-beta.4". A version without a suffix gets stage 3 and Sequence 0.
            int stage = !match.Groups[4].Success ? 3 : match.Groups[4].Value == "rc" ? 2 : match.Groups[4].Value == "beta" ? 1 : 0;
            return new ReleaseVersion { Major=major,Minor=minor,Patch=patch,Stage=stage,Sequence=sequence,Value=value.TrimStart('v') };
        }
        public int CompareTo(ReleaseVersion other) {
            // Fields are compared in order and the first difference decides. So 1.0.0-rc.2 sorts
            // below 1.0.0 (stage 2 vs 3) but above 1.0.0-beta.9, and a null other counts as
            // smaller.
            if(other==null)return 1;int[] left={Major,Minor,Patch,Stage,Sequence},right={other.Major,other.Minor,other.Patch,other.Stage,other.Sequence};
            for(int i=0;i<left.Length;i++) if(left[i]!=right[i]) return left[i].CompareTo(right[i]);return 0;
        }
        /// <summary>
        /// "alpha" accepts every version, and "beta" accepts beta, rc and final releases. Any other
        /// channel string accepts only final releases.
        /// </summary>
        public bool InChannel(string channel) { return channel == "alpha" || (channel == "beta" && Stage >= 1) || Stage == 3; }
    }
    sealed class SuccessForm : Form {
        readonly Timer timer=new Timer{Interval=30};readonly Stopwatch clock=new Stopwatch();readonly Particle[] confetti=new Particle[90];
        struct Particle { public float X,Y,SpeedX,SpeedY,Angle;public Color Color; }
        readonly string drive;readonly bool demo;double seconds;
        public SuccessForm(string letter,bool preview) {
            drive=letter;demo=preview;Text="RealFat32 · "+Ui.T("Disco totalmente formateado");ClientSize=new Size(620,420);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;BackColor=Ui.Window;ForeColor=Ui.Text;Font=new Font("Segoe UI",10);DoubleBuffered=true;
            Button done=new Button{Text=Ui.T("Cerrar"),Location=new Point(240,357),Size=new Size(140,40),DialogResult=DialogResult.OK};Controls.Add(done);Ui.Apply(this);AcceptButton=CancelButton=done;
            Random random=new Random(32);Color[] colors={Color.FromArgb(34,180,120),Color.FromArgb(255,185,40),Color.FromArgb(224,66,115),Color.FromArgb(56,145,245),Color.FromArgb(158,99,230)};
            // The fixed seed gives the same confetti burst on every run and in every capture. Each
            // piece starts at the popper mouth with SpeedX between -40 and 300 and SpeedY between
            // -430 and -180.
            for(int i=0;i<confetti.Length;i++) confetti[i]=new Particle{X=106,Y=238,SpeedX=(float)(random.NextDouble()*340-40),SpeedY=(float)(-180-random.NextDouble()*250),Angle=random.Next(360),Color=colors[i%colors.Length]};
            // Painting reads only the seconds field. The timer refreshes it from the stopwatch
            // until 5 s, after which confetti is no longer drawn.
            timer.Tick+=delegate{seconds=clock.Elapsed.TotalSeconds;Invalidate();if(seconds>=5)timer.Stop();};
            Shown+=delegate{clock.Start();timer.Start();};
        }
        /// <summary>
        /// Stops the live animation and fixes it at the given time for a still render.
        /// </summary>
        internal void PreviewAt(double time) { timer.Stop();seconds=time;Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The ring sweeps fully in 0.45 s while its radius swells by a sine curve: 39 at the
            // start, 46 halfway, and 39 again at the end.
            float progress=(float)Math.Min(1,seconds/.45),size=39+(float)(Math.Sin(progress*Math.PI)*7);
            using(SolidBrush fill=new SolidBrush(Ui.Night?Color.FromArgb(20,68,53):Color.FromArgb(222,246,230)))g.FillEllipse(fill,310-size-10,109-size-10,(size+10)*2,(size+10)*2);
            using(Pen ring=new Pen(Ui.Green,4))g.DrawArc(ring,310-size,109-size,size*2,size*2,-90,Math.Max(1,progress*360));
            // The check mark starts at 0.2 s and finishes at 0.65 s. The first half of mark draws
            // the stroke from a to b; the second half extends it from b to c.
            float mark=(float)Math.Max(0,Math.Min(1,(seconds-.2)/.45));PointF a=new PointF(290,109),b=new PointF(304,123),c=new PointF(332,93);
            using(Pen check=new Pen(Ui.Green,6){StartCap=System.Drawing.Drawing2D.LineCap.Round,EndCap=System.Drawing.Drawing2D.LineCap.Round,LineJoin=System.Drawing.Drawing2D.LineJoin.Round}){
                if(mark>0)g.DrawLine(check,a,new PointF(a.X+(b.X-a.X)*Math.Min(1,mark*2),a.Y+(b.Y-a.Y)*Math.Min(1,mark*2)));
                if(mark>.5f)g.DrawLine(check,b,new PointF(b.X+(c.X-b.X)*(mark*2-1),b.Y+(c.Y-b.Y)*(mark*2-1)));
            }
            Center(g,"OK",164,15,FontStyle.Bold,Ui.Green);
            Center(g,Ui.T("Disco totalmente formateado"),202,21,FontStyle.Bold,Ui.Text);
            Center(g,drive+" · FAT32",240,12,FontStyle.Bold,Ui.Green);
            Center(g,Ui.T(demo?"Celebración de demostración · no se formateó ninguna unidad.":"Formato rápido FAT32 completado. La unidad está lista."),307,10,FontStyle.Regular,Ui.Muted);
            DrawPopper(g);
            // Each piece moves in a straight line plus a downward 115·t² term and spins 130
            // degrees per second. At t = 1, a piece with SpeedY -300 sits 185 pixels above its
            // start.
            if(seconds<5)foreach(Particle p in confetti){float t=(float)seconds;float x=p.X+p.SpeedX*t,y=p.Y+p.SpeedY*t+115*t*t;var state=g.Save();g.TranslateTransform(x,y);g.RotateTransform(p.Angle+t*130);using(SolidBrush brush=new SolidBrush(p.Color))g.FillRectangle(brush,-3,-5,6,10);g.Restore(state);}            
        }
        static void Center(Graphics g,string text,int y,int size,FontStyle style,Color color){using(Font font=new Font("Segoe UI",size,style))using(SolidBrush brush=new SolidBrush(color)){using(StringFormat centered=new StringFormat{Alignment=StringAlignment.Center})g.DrawString(text,font,brush,new RectangleF(12,y,596,48),centered);}}
        void DrawPopper(Graphics g) {
            // The popper wobbles with an amplitude that shrinks from 9 degrees to zero over the
            // first second. Its shapes are drawn relative to a pivot at (100,250).
            var state=g.Save();float sway=(float)(Math.Sin(seconds*12)*Math.Max(0,1-seconds)*9);g.TranslateTransform(100,250);g.RotateTransform(sway);
            using(SolidBrush cone=new SolidBrush(Color.FromArgb(255,180,38))){g.FillPolygon(cone,new Point[]{new Point(-42,44),new Point(-15,-22),new Point(33,16)});}
            using(Pen pink=new Pen(Color.FromArgb(229,69,126),7)){g.DrawLine(pink,-28,12,0,31);g.DrawLine(pink,-19,-8,17,20);}
            using(Pen purple=new Pen(Color.FromArgb(169,87,205),5))g.DrawLine(purple,-15,-22,33,16);
            using(Pen blue=new Pen(Color.FromArgb(61,143,238),3))g.DrawBezier(blue,10,-20,-10,-55,52,-35,26,-66);
            using(Pen pink=new Pen(Color.FromArgb(230,79,123),3))g.DrawBezier(pink,-20,-28,-58,-60,-3,-57,-31,-82);
            g.Restore(state);
        }
        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
    }
}
