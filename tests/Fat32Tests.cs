/*
 * xUnit tests for the FAT32 layout and writer. One formats a 600 MiB image file and checks it with
 * the external fsck.fat and mdir tools. The others check FatLayout's refusals, Automatic's cluster
 * choices, label rules and the hidden-sector limit.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
namespace RealFat32.Tests {
public class Fat32Tests {
 [Fact] public void QuickFormatWritesAVolumeThatFsckAccepts(){
  string image=Path.GetTempFileName();int last=0;
  // The callbacks assert sector-aligned offsets and lengths and a progress value that never
  // decreases; hidden sectors 2048 and a fixed serial are passed.
  try{using(var file=new FileStream(image,FileMode.Create)){file.SetLength(600L<<20);Fat32.Write(FatLayout.Automatic(600L<<20,512),Fat32.NormalizeLabel(" usb key "),2048,0x1234ABCD,(at,data)=>{Assert.Equal(0,at%512);Assert.Equal(0,data.Length%512);file.Position=at;file.Write(data,0,data.Length);},(p,t)=>{Assert.True(p>=last);last=p;});}
   var fsck=Process.Start(new ProcessStartInfo("fsck.fat","-n "+image){UseShellExecute=false,RedirectStandardOutput=true});string report=fsck.StandardOutput.ReadToEnd();fsck.WaitForExit();
   // 153296 is the cluster count FatLayout derives for 600 MiB, and "1/" is the root directory's
   // single cluster; 99 is the boot-sector step.
   Assert.Equal(0,fsck.ExitCode);Assert.Contains("1/153296 clusters",report);Assert.Equal(99,last);
   // mdir reads the label back from the root entry, upper-cased by NormalizeLabel.
   var mdir=Process.Start(new ProcessStartInfo("mdir","-i "+image+" ::"){UseShellExecute=false,RedirectStandardOutput=true});Assert.Contains("is USB KEY",mdir.StandardOutput.ReadToEnd());}
  finally{File.Delete(image);}
 }
 /// <summary>
 /// Cases: a 1024-byte sector; 511 MiB too small; 1 GiB+512 not aligned to 4096; 64 KiB clusters; a
 /// cluster smaller than the 4096 sector; 2 TiB of 512-byte sectors is 2^32 sectors, one over uint;
 /// 600 MiB with 32 KiB clusters gives 19194 clusters, under 65525.
 /// </summary>
 [Theory]
 [InlineData(1L<<30,1024,4096,"Solo se admiten sectores lógicos de 512 o 4096 bytes.")]
 [InlineData(511L<<20,512,4096,"El volumen debe medir entre 512 MiB y 2 TiB y estar alineado al sector.")]
 [InlineData((1L<<30)+512,4096,4096,"El volumen debe medir entre 512 MiB y 2 TiB y estar alineado al sector.")]
 [InlineData(1L<<30,512,65536,"Tamaño de clúster inválido (máximo 32 KiB).")]
 [InlineData(1L<<30,4096,2048,"Tamaño de clúster inválido (máximo 32 KiB).")]
 [InlineData(2L<<40,512,32768,"La cantidad de sectores excede FAT32.")]
 [InlineData(600L<<20,512,32768,"Ese tamaño de clúster no produce un volumen FAT32 válido. Usa Automático.")]
 public void LayoutRefusesWhatIsNotFat32(long size,int sector,int cluster,string message){Assert.Equal(message,Assert.Throws<ArgumentException>(()=>new FatLayout(size,sector,cluster)).Message);}
 /// <summary>
 /// Exactly 8 GiB keeps 4 KiB clusters while one more sector moves to 8 KiB; each layout must also
 /// leave FAT room for every cluster plus the two reserved entries.
 /// </summary>
 [Theory]
 [InlineData(8L<<30,4096)][InlineData((8L<<30)+512,8192)][InlineData(32L<<30,16384)][InlineData(40L<<30,32768)]
 public void AutomaticUsesWindowsClusterSizes(long size,int cluster){var layout=FatLayout.Automatic(size,512);Assert.Equal(cluster,layout.ClusterBytes);Assert.InRange(layout.Clusters,65525u,0x0FFFFFF5u);Assert.True(4L*(layout.Clusters+2)<=(long)layout.FatSectors*512);}
 [Fact] public void LabelRules(){
  Assert.Equal("MI USB-2",Fat32.NormalizeLabel("  mi usb-2 "));Assert.Equal("",Fat32.NormalizeLabel(""));
  Assert.Equal("La etiqueta admite hasta 11 caracteres.",Assert.Throws<ArgumentException>(()=>Fat32.NormalizeLabel("ABCDEFGHIJKL")).Message);
  Assert.Equal("Usa letras sin acentos, números, espacios o guiones para la etiqueta.",Assert.Throws<ArgumentException>(()=>Fat32.NormalizeLabel("CAMIÓN")).Message);
  // Hidden sectors of 2^32 exceed uint, and the write callback throws, so this proves the check
  // happens before any write.
  Assert.Equal("El inicio de la partición no se puede representar en FAT32.",Assert.Throws<ArgumentException>(()=>Fat32.Write(FatLayout.Automatic(1L<<30,512),"",1L<<32,1,(a,b)=>throw new Exception("written"),(p,t)=>{})).Message);
 }
}
}
