/*
 * Computes a FAT32 geometry for a volume size and writes a new, empty FAT32 file system through a
 * positioned-write callback. FatLayout validates the inputs and derives FAT size and cluster
 * count. Its Automatic factory picks a cluster size and falls back through other sizes when one
 * yields an out-of-range cluster count. Fat32.Write fills in the boot sector, FSInfo sectors and
 * backup boot sector, zeroes both FATs in 1 MiB chunks with their first entries set, clears the
 * root directory cluster (optionally holding the label), and writes the boot sector last.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
namespace RealFat32 {
sealed class FatLayout {
 public readonly int SectorSize,ClusterBytes,SectorsPerCluster,ReservedSectors=32;public readonly uint TotalSectors,FatSectors,Clusters;
 const string Invalid="Ese tamaño de clúster no produce un volumen FAT32 válido. Usa Automático.";
 public FatLayout(long sizeBytes,int sectorSize,int clusterBytes){
  if(sectorSize!=512&&sectorSize!=4096)throw new ArgumentException("Solo se admiten sectores lógicos de 512 o 4096 bytes.");
  if(sizeBytes<512L<<20||sizeBytes>2L<<40||sizeBytes%sectorSize!=0)throw new ArgumentException("El volumen debe medir entre 512 MiB y 2 TiB y estar alineado al sector.");
  if(clusterBytes<sectorSize||clusterBytes>32768||(clusterBytes&(clusterBytes-1))!=0)throw new ArgumentException("Tamaño de clúster inválido (máximo 32 KiB).");
  if(sizeBytes/sectorSize>uint.MaxValue)throw new ArgumentException("La cantidad de sectores excede FAT32.");
  SectorSize=sectorSize;ClusterBytes=clusterBytes;SectorsPerCluster=clusterBytes/sectorSize;TotalSectors=(uint)(sizeBytes/sectorSize);
  // The FAT is sized for every sector after the reserved area plus the two reserved entries, at 4
  // bytes per entry, rounded up to whole sectors. For 600 MiB, 512-byte sectors and 4 KiB
  // clusters: 1228800 sectors, data 1228768, (153596+2)*4=614392 bytes, so 1200 sectors.
  long data=TotalSectors-ReservedSectors;FatSectors=(uint)(((data/SectorsPerCluster+2)*4+sectorSize-1)/sectorSize);
  // Both FATs come out of the data area: (1228768-2400)/8 = 153296 clusters. Counts outside
  // 65525..0x0FFFFFF5 throw the Invalid message, which is the only one Automatic catches.
  long clusters=(data-2L*FatSectors)/SectorsPerCluster;if(clusters<65525||clusters>0x0FFFFFF5)throw new ArgumentException(Invalid);Clusters=(uint)clusters;
 }
 public static FatLayout Automatic(long sizeBytes,int sectorSize){
  // Up to 8 GiB prefers 4 KiB clusters, up to 16 GiB 8 KiB, up to 32 GiB 16 KiB, and above that 32
  // KiB.
  int preferred=sizeBytes<=8L<<30?4096:sizeBytes<=16L<<30?8192:sizeBytes<=32L<<30?16384:32768;
  // The exception filter matches only the Invalid message, so sector-size, volume-size and
  // sector-count errors leave on the first attempt; cluster sizes smaller than the sector are
  // skipped.
  foreach(int cluster in new[]{preferred,4096,8192,16384,32768,2048,1024,512})if(cluster>=sectorSize)try{return new FatLayout(sizeBytes,sectorSize,cluster);}catch(ArgumentException ex)when(ex.Message==Invalid){}
  throw new ArgumentException("No se pudo obtener una geometría FAT32 compatible.");
 }
}
static class Fat32 {
 /// <summary>
 /// Null counts as empty, and trimming and upper-casing happen before the length check, so " usb
 /// key " becomes "USB KEY".
 /// </summary>
 public static string NormalizeLabel(string text){string label=(text??"").Trim().ToUpperInvariant();
  if(label.Length>11)throw new ArgumentException("La etiqueta admite hasta 11 caracteres.");
  if(!Regex.IsMatch(label,"^[A-Z0-9 -]*$"))throw new ArgumentException("Usa letras sin acentos, números, espacios o guiones para la etiqueta.");return label;}
 /// <summary>
 /// Writes value little-endian, lowest byte first, over the given number of bytes.
 /// </summary>
 static void Put(byte[] b,int at,long value,int bytes){for(int i=0;i<bytes;i++)b[at+i]=(byte)(value>>(8*i));}
 /// <summary>
 /// write gets a byte offset from the start of the volume; progress gets a percentage and a status
 /// text.
 /// </summary>
 public static void Write(FatLayout layout,string label,long hiddenSectors,uint serial,Action<long,byte[]> write,Action<int,string> progress){
  if(hiddenSectors>uint.MaxValue)throw new ArgumentException("El inicio de la partición no se puede representar en FAT32.");
  // An empty label writes "NO NAME" into the boot sector but creates no root directory entry.
  int sector=layout.SectorSize;byte[] name=Encoding.ASCII.GetBytes((label.Length==0?"NO NAME":label).PadRight(11));
  byte[] boot=new byte[sector];Buffer.BlockCopy(new byte[]{0xEB,0x58,0x90},0,boot,0,3);Encoding.ASCII.GetBytes("MSWIN4.1",0,8,boot,3);
  // Standard FAT32 boot-sector fields: bytes per sector, sectors per cluster, reserved count, two
  // FATs, media 0xF8, 63 sectors per track and 255 heads.
  Put(boot,11,sector,2);boot[13]=(byte)layout.SectorsPerCluster;Put(boot,14,layout.ReservedSectors,2);boot[16]=2;boot[21]=0xF8;Put(boot,24,63,2);Put(boot,26,255,2);
  // Hidden sectors, total sectors and FAT size follow, then root cluster 2, FSInfo at sector 1,
  // backup boot sector at 6, drive number 0x80 and extended signature 0x29.
  Put(boot,28,hiddenSectors,4);Put(boot,32,layout.TotalSectors,4);Put(boot,36,layout.FatSectors,4);Put(boot,44,2,4);Put(boot,48,1,2);Put(boot,50,6,2);boot[64]=0x80;boot[66]=0x29;
  Put(boot,67,serial,4);Buffer.BlockCopy(name,0,boot,71,11);Encoding.ASCII.GetBytes("FAT32   ",0,8,boot,82);boot[510]=0x55;boot[511]=0xAA;
  // This buffer covers volume sectors 1 through 31 because it is written one sector in; the copy
  // at index 5 lands at sector 6, which matches the backup field.
  byte[] reserved=new byte[(layout.ReservedSectors-1)*sector];Buffer.BlockCopy(boot,0,reserved,5*sector,sector);
  // FSInfo goes at sectors 1 and 7, next to each boot sector; the free count is Clusters-1 because
  // the root directory takes cluster 2, and the next-free hint is 3.
  foreach(int at in new[]{0,6*sector}){Put(reserved,at,0x41615252,4);Put(reserved,at+484,0x61417272,4);Put(reserved,at+488,layout.Clusters-1,4);Put(reserved,at+492,3,4);Put(reserved,at+508,0xAA550000,4);}
  long fatBytes=(long)layout.FatSectors*sector,chunk=1<<20,total=2*fatBytes;
  for(int fat=0;fat<2;fat++)for(long done=0;done<fatBytes;done+=chunk){
   // Only the first chunk of each FAT gets entries 0 and 1 and an end-of-chain entry 2 for the
   // root directory; all other entries stay zero, which means free.
   byte[] part=new byte[Math.Min(chunk,fatBytes-done)];if(done==0){Put(part,0,0x0FFFFFF8,4);Put(part,4,0x0FFFFFFF,4);Put(part,8,0x0FFFFFFF,4);}
   // Progress runs from 1 to 98 across both FATs; finishing the first of two FATs gives 1+97/2 =
   // 49.
   write((layout.ReservedSectors+(long)fat*layout.FatSectors)*sector+done,part);progress((int)(1+(fat*fatBytes+done+part.Length)*97/total),"Inicializando tablas FAT…");}
  byte[] root=new byte[layout.ClusterBytes];if(label.Length>0){Buffer.BlockCopy(name,0,root,0,11);root[11]=0x08;}
  // Cluster 2, the root directory, is the first data cluster and begins right after both FATs.
  write((layout.ReservedSectors+2L*layout.FatSectors)*sector,root);
  write(sector,reserved);
  // The boot sector is written last, so the volume gets its new boot sector only after the FATs,
  // root and reserved sectors are in place.
  progress(99,"Guardando sector de arranque…");write(0,boot);
 }
}
}
