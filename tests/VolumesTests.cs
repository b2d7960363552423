/*
 * Tests volume scanning, blocking rules and FAT32 formatting against sparse disk image files,
 * which the REALFAT32_STANDIN_DISKS variable maps to drive letters as comma-joined "letter=path"
 * pairs. Each test instance builds its images in a fresh temp directory, optionally with one MBR
 * partition starting at 1 MiB, then checks what Volumes reports or writes. The external tools dd,
 * fsck.fat and minfo confirm the formatted result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;
namespace RealFat32.Tests {
public sealed class VolumesTests : IDisposable {
 readonly string dir=Path.Combine(Path.GetTempPath(),"rf32-"+Guid.NewGuid().ToString("N"));
 public VolumesTests(){Directory.CreateDirectory(dir);}
 /// <summary>
 /// Clearing the variable keeps one test's disk mapping from leaking into later tests in the same
 /// process.
 /// </summary>
 public void Dispose(){Environment.SetEnvironmentVariable("REALFAT32_STANDIN_DISKS",null);Directory.Delete(dir,true);}
 string Image(string name,long mib,byte type=0x0C,bool mbr=true){
  string path=Path.Combine(dir,name);
  // SetLength makes a file of mib MiB, and only the first sector is written explicitly.
  using(var f=new FileStream(path,FileMode.Create)){f.SetLength(mib<<20);var b=new byte[512];
   // Fills the first MBR partition entry with the type byte, a start LBA of 2048 (1 MiB of
   // 512-byte sectors) and a sector count of (mib-1)<<11, then writes the 0x55AA signature; for
   // 1024 MiB the count is 1023*2048, so the partition covers the rest of the image.
   if(mbr){b[450]=type;BitConverter.GetBytes(2048).CopyTo(b,454);BitConverter.GetBytes((int)((mib-1)<<11)).CopyTo(b,458);b[510]=0x55;b[511]=0xAA;}f.Write(b,0,512);}
  return path;
 }
 static void Disks(string value)=>Environment.SetEnvironmentVariable("REALFAT32_STANDIN_DISKS",value);
 static Volume Find(string letter)=>Volumes.Scan().Find(v=>v.Letter==letter);
 static string Run(string file,string args){
  // Fails the test with the tool's output when it exits non-zero.
  using(var p=Process.Start(new ProcessStartInfo(file,args){UseShellExecute=false,RedirectStandardOutput=true})){var o=p.StandardOutput.ReadToEnd();p.WaitForExit();Assert.True(p.ExitCode==0,file+": "+o);return o;}
 }
 [Fact] public void ScanListsVolumesWithTheirDetails(){
  string e=Image("usb.img",1024),c=Image("system.img",700);
  // Each write is shifted by the 1 MiB partition start.
  using(var f=new FileStream(e,FileMode.Open))Fat32.Write(FatLayout.Automatic(1023L<<20,512),"DATOS",2048,7,(at,d)=>{f.Position=(1L<<20)+at;f.Write(d,0,d.Length);},(p,t)=>{});
  // G: points at a file that does not exist, so it should be listed as offline rather than
  // dropped.
  Disks("E="+e+",C="+c+",G="+Path.Combine(dir,"missing.img"));
  var all=Volumes.Scan();
  // Letters come back sorted, not in the order given in the variable.
  Assert.Equal(new[]{"C:","E:","G:"},all.ConvertAll(v=>v.Letter));
  var usb=all[1];
  Assert.Equal(("DATOS","FAT32",1023L<<20,1L<<20,0,512u,1,"Standin Disk usb.img"),(usb.Label,usb.FileSystem,usb.Size,usb.Offset,usb.Disk,usb.SectorSize,usb.PartitionStyle,usb.Model));
  Assert.InRange(usb.Free,1000L<<20,1023L<<20);Assert.Null(usb.Blocked);Assert.True(usb.Allowed);
  Assert.Equal(("RAW / no disponible",1,"Disco protegido: Windows, arranque, paginación o RealFat32."),(all[0].FileSystem,all[0].Disk,all[0].Blocked));
  Assert.Equal("Unidad fuera de línea.",all[2].Blocked);
  Assert.NotEqual(usb.Fingerprint,all[0].Fingerprint);Assert.Equal(usb.Fingerprint,Find("E:").Fingerprint);
 }
 [Fact] public void FormatWritesFat32ThroughTheLockedVolume(){
  string e=Image("usb.img",600,0x07);Disks("E="+e);
  var v=Find("E:");Assert.Null(v.Blocked);var steps=new List<Tuple<int,string>>();
  Volumes.Format(v,8192,"PRUEBA",(p,t)=>steps.Add(Tuple.Create(p,t)));
  Assert.Equal(Tuple.Create(0,"Volumen bloqueado. Iniciando formato rápido…"),steps[0]);Assert.Equal(Tuple.Create(100,"Formato finalizado. FAT32 está listo."),steps[steps.Count-1]);
  var b=new byte[1<<20|512];using(var f=File.OpenRead(e))f.Read(b,0,b.Length);
  // In the boot sector, byte 13 (sectors per cluster) must be 16, giving 16*512 = 8192-byte
  // clusters, and offset 28 (hidden sectors) must equal the 2048-sector partition start.
  Assert.Equal(0x0C,b[450]);Assert.Equal(16,b[(1<<20)+13]);Assert.Equal(2048,BitConverter.ToInt32(b,(1<<20)+28));
  // Copies just the partition into a .part file so fsck.fat can check it without changes.
  Run("dd","if="+e+" of="+e+".part bs=1M skip=1 conv=sparse status=none");Run("fsck.fat","-n "+e+".part");
  Assert.Contains("PRUEBA",Run("minfo","-i "+e+"@@1M ::"));
  var after=Find("E:");Assert.Equal(("FAT32","PRUEBA",v.Fingerprint),(after.FileSystem,after.Label,after.Fingerprint));
  // A volume whose fingerprint no longer matches a fresh scan is refused.
  Assert.Equal("La unidad cambió. Actualiza y vuelve a seleccionarla.",Assert.Throws<InvalidOperationException>(()=>Volumes.Format(new Volume{Letter="E:",Fingerprint="x"},0,"",(p,t)=>{})).Message);
 }
 [Theory]
 [InlineData("readonly","Unidad de solo lectura.")]
 [InlineData("system","Disco protegido: Windows, arranque, paginación o RealFat32.")]
 [InlineData("type","Tipo de partición MBR reservado o no compatible.")]
 [InlineData("bitlocker","Volumen cifrado con BitLocker. Descífralo primero.")]
 [InlineData("small","El volumen debe medir entre 512 MiB y 2 TiB y estar alineado al sector.")]
 [InlineData("raw","Tabla de particiones no compatible.")]
 public void BlockingRules(string kind,string reason){
  // "small" gets 300 MiB, below the 512 MiB minimum; "raw" gets no MBR; "type" gets 0x83 instead
  // of 0x0C.
  string path=Image(kind,kind=="small"?300:600,(byte)(kind=="type"?0x83:0x0C),kind!="raw");
  if(kind=="bitlocker")using(var f=new FileStream(path,FileMode.Open)){f.Position=(1<<20)+3;f.Write(System.Text.Encoding.ASCII.GetBytes("-FVE-FS-"),0,8);}
  if(kind=="readonly")File.SetAttributes(path,FileAttributes.ReadOnly);
  // Only C: triggers the system rule, so every other kind maps to F:.
  string letter=kind=="system"?"C:":"F:";Disks(letter[0]+"="+path);
  Assert.Equal(reason,Find(letter).Blocked);
 }
}
}
