/*
 * Lists drive-letter volumes through kernel32 and formats a chosen one as FAT32 by writing to the
 * raw volume. Scan collects removable and fixed letters, guards the disks holding Windows, this
 * program or a page file, and has Read fill one Volume per letter, including the first reason it
 * may not be formatted. Format needs administrator rights, rescans and compares the fingerprint,
 * takes the volume through two control requests, rechecks its geometry, and gives Fat32.Write a
 * callback that seeks and writes on the open handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
namespace RealFat32 {
sealed class Volume {
 /// <summary>
 /// Free stays -1 when free space can't be read; a null Blocked means the volume may be formatted.
 /// </summary>
 public string Letter,Label="",Model="",FileSystem,Serial="",Blocked,Fingerprint;public long Size,Free=-1,Offset;public int Disk,PartitionStyle;public uint SectorSize;public byte PartitionType;
 public bool Allowed=>Blocked==null;
 /// <summary>
 /// Divides by 1024 at most four times: 1536 gives "1.5 KiB", and anything larger stays in TiB.
 /// </summary>
 public static string Human(long bytes){double d=bytes;int i=0;while(d>=1024&&i<4){d/=1024;i++;}return d.ToString("0.#",CultureInfo.InvariantCulture)+" "+new[]{"B","KiB","MiB","GiB","TiB"}[i];}
}
static class Volumes {
 const string K="kernel32.dll",Unknown="No se pudo identificar el volumen.",Offline="Unidad fuera de línea.",Short="Windows devolvió información incompleta del disco.",Rejected="Windows rechazó la operación del volumen.",Admin="Abre como administrador para comprobar el cifrado.";
 const CharSet U=CharSet.Unicode;
 [DllImport(K,CharSet=U,SetLastError=true)]static extern uint GetLogicalDrives();
 [DllImport(K,CharSet=U,SetLastError=true)]static extern uint GetDriveTypeW(string root);
 [DllImport(K,CharSet=U,SetLastError=true)]static extern bool GetVolumeInformationW(string root,byte[] name,int nameSize,IntPtr serial,IntPtr maxLength,IntPtr flags,byte[] fileSystem,int fileSystemSize);
 [DllImport(K,CharSet=U,SetLastError=true)]static extern bool GetDiskFreeSpaceExW(string root,out long available,out long total,out long free);
 [DllImport(K,CharSet=U,SetLastError=true)]static extern uint GetWindowsDirectoryW(byte[] buffer,int size);
 [DllImport(K,CharSet=U,SetLastError=true)]static extern IntPtr CreateFileW(string name,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
 [DllImport(K,CharSet=U,SetLastError=true)]static extern bool DeviceIoControl(IntPtr h,uint code,byte[] input,int inputSize,byte[] output,int outputSize,out int returned,IntPtr overlapped);
 [DllImport(K,CharSet=U,SetLastError=true)]static extern bool ReadFile(IntPtr h,byte[] buffer,int size,out int done,IntPtr overlapped);
 [DllImport(K,CharSet=U,SetLastError=true)]static extern bool WriteFile(IntPtr h,byte[] buffer,int size,out int done,IntPtr overlapped);
 [DllImport(K,CharSet=U,SetLastError=true)]static extern bool SetFilePointerEx(IntPtr h,long distance,IntPtr position,uint method);
 [DllImport(K,CharSet=U,SetLastError=true)]static extern bool CloseHandle(IntPtr h);
 public static readonly bool IsAdmin=new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
 /// <summary>
 /// Bad is the invalid-handle value; Types lists the accepted MBR partition type bytes; Basic is
 /// the GPT basic-data type.
 /// </summary>
 static readonly IntPtr Bad=new IntPtr(-1);static readonly byte[] Types={0x01,0x04,0x06,0x07,0x0B,0x0C,0x0E};static readonly Guid Basic=new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
 static int Err=>Marshal.GetLastWin32Error();
 static int I(byte[] b,int at)=>BitConverter.ToInt32(b,at);
 static long L(byte[] b,int at)=>BitConverter.ToInt64(b,at);
 /// <summary>
 /// Decodes UTF-16 up to the first NUL.
 /// </summary>
 static string S(byte[] b){var s=Encoding.Unicode.GetString(b);int z=s.IndexOf('\0');return z<0?s:s.Substring(0,z);}
 /// <summary>
 /// The int at "at" is an offset into the same buffer; the ASCII text there runs to the next NUL,
 /// and a zero or out-of-range offset gives "".
 /// </summary>
 static string A(byte[] b,int at){int o=I(b,at),e=o;if(o<=0||o>=b.Length)return "";while(e<b.Length&&b[e]!=0)e++;return Encoding.ASCII.GetString(b,o,e-o).Trim();}
 /// <summary>
 /// Opens the volume device for the letter with read/write sharing and open-existing; access 0 is
 /// enough for queries.
 /// </summary>
 static IntPtr Open(string letter,uint access)=>CreateFileW(@"\\.\"+letter,access,3,IntPtr.Zero,3,0,IntPtr.Zero);
 /// <summary>
 /// Null buffers are passed with length 0.
 /// </summary>
 static bool Io(IntPtr h,uint code,byte[] input,byte[] output,out int n)=>DeviceIoControl(h,code,input,input==null?0:input.Length,output,output==null?0:output.Length,out n,IntPtr.Zero);
 static int DiskOf(string path){
  // Only "X:"-style paths are accepted; -1 means the disk number is unknown.
  if(path==null||path.Length<2||path[1]!=':')return -1;IntPtr h=Open(path.Substring(0,2),0);if(h==Bad)return -1;
  try{var o=new byte[12];int n;return Io(h,0x2D1080,null,o,out n)&&n>=12?I(o,4):-1;}finally{CloseHandle(h);}
 }
 public static List<Volume> Scan(){
  // 520 bytes hold the 260 UTF-16 characters passed as the size.
  var letters=new List<string>();uint mask=GetLogicalDrives();var w=new byte[520];GetWindowsDirectoryW(w,260);
  // Bit i of the mask is letter 'A'+i; only drive types 2 (removable) and 3 (fixed) are kept.
  for(int i=0;i<26;i++)if((mask>>i&1)!=0){string l=(char)('A'+i)+":";uint t=GetDriveTypeW(l+"\\");if(t==2||t==3)letters.Add(l);}
  var guarded=new HashSet<int>{DiskOf(S(w)),DiskOf(Path.GetPathRoot(Application.ExecutablePath))};
  // A page file exists when opening it succeeds or fails with a sharing violation (error 32); that
  // disk is then guarded.
  foreach(var l in letters){IntPtr h=CreateFileW(l+"\\pagefile.sys",0,7,IntPtr.Zero,3,0,IntPtr.Zero);bool paging=h!=Bad||Err==32;if(h!=Bad)CloseHandle(h);if(paging)guarded.Add(DiskOf(l));}
  return letters.ConvertAll(l=>Read(l,guarded));
 }
 static Volume Read(string letter,HashSet<int> guarded){
  var v=new Volume{Letter=letter,FileSystem="RAW / no disponible"};string root=letter+"\\",why=null;bool offline=false,readOnly=false,basic=false;
  byte[] name=new byte[522],fs=new byte[522];long available,total,free;
  // Error 5 shows "no access" as the file system and error 21 marks the drive offline.
  if(GetVolumeInformationW(root,name,261,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,fs,261)){v.Label=S(name);v.FileSystem=S(fs);}else if(Err==5)v.FileSystem="Sin acceso";else offline=Err==21;
  if(GetDiskFreeSpaceExW(root,out available,out total,out free))v.Free=free;
  IntPtr h=Open(letter,0);
  if(h==Bad)why=Err==21?Offline:Unknown;
  else try{
   // Records only the first failure reason through ?? and returns null, so later queries still run
   // without overwriting it.
   byte[] Q(uint code,int size,int min,byte[] input=null){var o=new byte[size];int n;if(!Io(h,code,input,o,out n)){why=why??(Err==21?Offline:Unknown);return null;}if(n<min){why=why??Short;return null;}return o;}
   // The descriptor query sends a 12-byte zero input; the fields below are read only if all four
   // queries succeeded.
   byte[] dn=Q(0x2D1080,12,12),pi=Q(0x70048,144,144),geo=Q(0x700A0,256,32),d=Q(0x2D1400,1024,32,new byte[12]);
   if(why==null){
    // Partition style is the int at 0 plus one (1 MBR, 2 GPT, as checked below), offset at 8,
    // length at 16, sector size at 20 of the geometry; model and serial come from descriptor
    // offsets through A.
    v.Disk=I(dn,4);v.PartitionStyle=I(pi,0)+1;v.Offset=L(pi,8);v.Size=L(pi,16);v.SectorSize=(uint)I(geo,20);v.Model=(A(d,12)+" "+A(d,16)).Trim();v.Serial=A(d,24);
    // Byte 32 is read as the MBR type byte and also as the start of the GPT type GUID; basic is
    // computed either way but consulted only for GPT.
    if(v.PartitionStyle==1)v.PartitionType=pi[32];var g=new byte[16];Array.Copy(pi,32,g,0,16);basic=new Guid(g)==Basic;
   }
   // On failure, error 19 marks the drive read-only and 21 offline; other errors are ignored.
   int m;if(!Io(h,0x70024,null,null,out m)){readOnly=Err==19;offline|=Err==21;}
  }finally{CloseHandle(h);}
  // Format compares this string to spot a different or resized volume behind the same letter.
  v.Fingerprint=string.Join("|",v.Disk,v.Serial,v.Model,v.Offset,v.Size,v.SectorSize,v.PartitionStyle);
  // The ?? chain keeps the first reason in priority order; BitLocker and Layout run only when
  // every earlier check passed, so raw reads happen only on otherwise eligible volumes.
  v.Blocked=why??(offline?Offline:null)??(readOnly?"Unidad de solo lectura.":null)
   ??(v.PartitionStyle==1&&Array.IndexOf(Types,v.PartitionType)<0?"Tipo de partición MBR reservado o no compatible.":null)
   ??(v.PartitionStyle==2&&!basic?"Solo se admiten particiones GPT de datos básicos.":null)
   ??(v.PartitionStyle>2?"Tabla de particiones no compatible.":null)
   ??(v.Serial==""?"El disco no proporciona una identidad estable.":null)
   ??(guarded.Contains(v.Disk)?"Disco protegido: Windows, arranque, paginación o RealFat32.":null)
   ??BitLocker(v)??Layout(v)??(v.Offset/v.SectorSize>uint.MaxValue?"El inicio de la partición no se puede representar en FAT32.":null);
  return v;
 }
 static string BitLocker(Volume v){
  // Without admin rights the Admin message is returned, and it blocks the volume like any other
  // reason.
  if(!IsAdmin)return Admin;IntPtr h=Open(v.Letter,0x80000000);if(h==Bad)return Err==5?Admin:Unknown;
  // Reads the first sector, at least 512 bytes, and compares the 8 characters at offset 3 with the
  // BitLocker signature; a failed or short read gives Unknown.
  try{var b=new byte[Math.Max(v.SectorSize,512)];int n;return !ReadFile(h,b,b.Length,out n,IntPtr.Zero)||n<11?Unknown:Encoding.ASCII.GetString(b,3,8)=="-FVE-FS-"?"Volumen cifrado con BitLocker. Descífralo primero.":null;}
  finally{CloseHandle(h);}
 }
 /// <summary>
 /// Runs Automatic only as a test and returns its error message as the block reason.
 /// </summary>
 static string Layout(Volume v){try{FatLayout.Automatic(v.Size,(int)v.SectorSize);return null;}catch(ArgumentException e){return e.Message;}}
 public static void Format(Volume v,int clusterBytes,string label,Action<int,string> progress){
  if(!IsAdmin)throw new InvalidOperationException("Se requieren permisos de administrador.");
  // The rescan confirms that the caller's Volume still matches what is behind the letter now.
  var now=Scan().Find(x=>x.Letter==v.Letter);
  if(now==null||now.Fingerprint!=v.Fingerprint)throw new InvalidOperationException("La unidad cambió. Actualiza y vuelve a seleccionarla.");
  // clusterBytes 0 selects the automatic layout.
  var layout=clusterBytes==0?FatLayout.Automatic(v.Size,(int)v.SectorSize):new FatLayout(v.Size,(int)v.SectorSize,clusterBytes);
  IntPtr h=Open(v.Letter,0xC0000000);if(h==Bad)throw new IOException(Err==21?Offline:Rejected);
  bool wrote=false;int n;
  // Throwing version of Read's query helper.
  byte[] Q(uint code,int size,int min){var o=new byte[size];int r;if(!Io(h,code,null,o,out r))throw new IOException(Rejected);if(r<min)throw new IOException(Short);return o;}
  // The finally block below releases the volume with a control request and closes the handle, on
  // success and on failure.
  try{
   // A failure of this first request means the volume is in use, and nothing has been written yet.
   if(!Io(h,0x90018,null,null,out n))throw new IOException("No se inició el formato. La unidad está en uso. Cierra sus archivos, ventanas y aplicaciones y vuelve a intentar.");
   if(!Io(h,0x90020,null,null,out n))throw new IOException(Rejected);
   // Geometry is queried again after the volume is taken, so a change since the scan is caught
   // before any write.
   byte[] pi=Q(0x70048,144,144),geo=Q(0x700A0,256,32),dn=Q(0x2D1080,12,12);
   if(L(pi,16)!=v.Size)throw new IOException("La capacidad del volumen cambió.");
   if((uint)I(geo,20)!=v.SectorSize)throw new IOException("El tamaño de sector cambió.");
   if(L(pi,8)!=v.Offset||I(dn,4)!=v.Disk)throw new IOException("La identidad o los límites del volumen no coinciden. No se escribió nada.");
   progress(0,"Volumen bloqueado. Iniciando formato rápido…");
   try{
    // Hidden sectors are the partition start in sectors, and the serial is the low 32 bits of the
    // current ticks; wrote is set before the first write, so the catch wraps only failures after
    // data may have changed.
    Fat32.Write(layout,label,v.Offset/v.SectorSize,(uint)DateTime.Now.Ticks,(at,data)=>{wrote=true;int done;if(!SetFilePointerEx(h,at,IntPtr.Zero,0)||!WriteFile(h,data,data.Length,out done,IntPtr.Zero)||done!=data.Length)throw new IOException(Rejected);},progress);
    // MBR only: sets the partition type byte to 0x0C.
    if(v.PartitionStyle==1&&!Io(h,0x7C008,new byte[]{0x0C},null,out n))throw new IOException("No se pudo actualizar el tipo MBR a FAT32 LBA.");
    // The result of this request is ignored.
    Io(h,0x70140,null,null,out n);
   }catch(Exception e)when(wrote){throw new IOException("El formato se interrumpió. El volumen puede haber quedado sin formato. "+e.Message,e);}
  }finally{Io(h,0x9001C,null,null,out n);CloseHandle(h);}
  // 100 is reported only after the volume has been released and closed.
  progress(100,"Formato finalizado. FAT32 está listo.");
 }
}
}
