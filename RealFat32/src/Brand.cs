/*
 * Draws the application's mark and banners with GDI+ and writes them out as image files. DrawMark
 * paints a rounded accent square with a dark slot and the text "32", using fractions of one size
 * value so it scales to any size. Mark renders the mark alone on a transparent bitmap, and Banner
 * places it beside the product name and a tagline. Export creates the directory, saves a night
 * banner, a light banner and a 256-pixel PNG, then builds a four-size .ico file by hand from Mark
 * renderings.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
namespace RealFat32 {
static class Brand {
 public static readonly Color Background=Color.FromArgb(15,23,33),Surface=Color.FromArgb(27,38,52),Muted=Color.FromArgb(148,163,184),Accent=Color.FromArgb(46,204,113);
 /// <summary>
 /// Adds one quarter-circle arc per corner, clockwise from the top-left, and CloseFigure joins them
 /// with straight edges; radius must not exceed size/2 or the arcs overlap.
 /// </summary>
 static GraphicsPath Rounded(float x,float y,float size,float radius){var p=new GraphicsPath();p.AddArc(x,y,radius*2,radius*2,180,90);p.AddArc(x+size-radius*2,y,radius*2,radius*2,270,90);p.AddArc(x+size-radius*2,y+size-radius*2,radius*2,radius*2,0,90);p.AddArc(x,y+size-radius*2,radius*2,radius*2,90,90);p.CloseFigure();return p;}
 static void DrawMark(Graphics g,float x,float y,float size){
  using(var shape=Rounded(x,y,size,size*.22f))using(var fill=new SolidBrush(Accent))g.FillPath(fill,shape);
  // The slot is a bar plus a round dot, painted in the background colour so they look cut out of
  // the accent square.
  using(var slot=new SolidBrush(Background)){g.FillRectangle(slot,x+size*.18f,y+size*.7f,size*.46f,size*.09f);g.FillEllipse(slot,x+size*.7f,y+size*.685f,size*.12f,size*.12f);}
  using(var font=new Font("Segoe UI",size*.3f,FontStyle.Bold,GraphicsUnit.Pixel))using(var ink=new SolidBrush(Background))using(var centered=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})g.DrawString("32",font,ink,new RectangleF(x,y+size*.08f,size,size*.56f),centered);
 }
 static Bitmap Mark(int size){var image=new Bitmap(size,size,PixelFormat.Format32bppArgb);using(var g=Graphics.FromImage(image)){g.SmoothingMode=SmoothingMode.AntiAlias;g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAlias;DrawMark(g,0,0,size);}return image;}
 public static Image Banner(int width,int height,Color background,Color text,Color muted,string tagline){
  var image=new Bitmap(width,height);using(var g=Graphics.FromImage(image)){g.SmoothingMode=SmoothingMode.AntiAlias;g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAlias;g.Clear(background);
   // The mark is half the banner height and inset a quarter height from the top and left, so it
   // sits vertically centred; text starts 1.25 mark widths in. For a 264-pixel banner the mark is
   // 132 pixels at (66,66) and the text starts at x 231.
   float mark=height*.5f,left=height*.25f+mark*1.25f;DrawMark(g,height*.25f,height*.25f,mark);
   using(var name=new Font("Segoe UI",height*.24f,FontStyle.Bold,GraphicsUnit.Pixel))using(var ink=new SolidBrush(text))g.DrawString("RealFat32",name,ink,left,height*.2f);
   using(var small=new Font("Segoe UI",height*.1f,FontStyle.Regular,GraphicsUnit.Pixel))using(var ink=new SolidBrush(muted))g.DrawString(tagline,small,ink,left+height*.02f,height*.56f);}
  return image;
 }
 public static void Export(string dir){
  Directory.CreateDirectory(dir);string tagline=Ui.T("Tus unidades. FAT32. Sin vueltas.");
  using(var night=Banner(1040,264,Background,Color.White,Muted,tagline))night.Save(Path.Combine(dir,"banner-night.png"),ImageFormat.Png);
  using(var light=Banner(1040,264,Color.FromArgb(247,247,248),Color.Black,Color.Gray,tagline))light.Save(Path.Combine(dir,"banner-light.png"),ImageFormat.Png);
  using(var big=Mark(256))big.Save(Path.Combine(dir,"icon-256.png"),ImageFormat.Png);
  // The file opens with a 6-byte directory header and one 16-byte entry per size, so with four
  // sizes the first image begins at byte 70.
  int[] sizes={16,32,48,64};int offset=6+16*sizes.Length;
  using(var ico=new BinaryWriter(File.Create(Path.Combine(dir,"RealFat32.ico")))){
   ico.Write((short)0);ico.Write((short)1);ico.Write((short)sizes.Length);
   // Each image is a 40-byte bitmap header, s*s 32-bit pixels and a 1-bit mask whose rows are
   // padded to 4 bytes; for s=16 that is 40+1024+64=1128 bytes, and offset advances by that
   // amount.
   foreach(int s in sizes){int bytes=40+s*s*4+s*((s+31)/32*4);ico.Write((byte)s);ico.Write((byte)s);ico.Write((short)0);ico.Write((short)1);ico.Write((short)32);ico.Write(bytes);ico.Write(offset);offset+=bytes;}
   // The header height is 2*s because icon bitmaps count the colour rows and the mask rows
   // together; then no compression, the pixel byte count, and two zeroed longs fill the resolution
   // and colour-count fields.
   foreach(int s in sizes)using(var m=Mark(s)){ico.Write(40);ico.Write(s);ico.Write(2*s);ico.Write((short)1);ico.Write((short)32);ico.Write(0);ico.Write(s*s*4);ico.Write(0L);ico.Write(0L);
    // Rows go bottom-up, as bitmaps store them, and ToArgb written little-endian yields BGRA byte
    // order; the mask is left all zero.
    for(int y=s-1;y>=0;y--)for(int x=0;x<s;x++)ico.Write(m.GetPixel(x,y).ToArgb());ico.Write(new byte[s*((s+31)/32*4)]);}
  }
 }
}
}
