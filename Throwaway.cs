using System;using System.Collections.Generic;using System.Threading;using System.Threading.Tasks;
namespace RealFat32{
sealed class Volume{public string Letter,Label,Model,FileSystem,Blocked,Fingerprint;public long Size,Free;public int Disk,PartitionStyle;public uint SectorSize;public bool Allowed=>Blocked==null;public static string Human(long b)=>(b/(1<<30))+" GiB";}
static class Volumes{public static bool IsAdmin=>true;public static List<Volume> Scan()=>new List<Volume>();public static void Format(Volume v,int c,string l,Action<int,string> p){}}
sealed class UpdateService{public UpdateService(object a,object b){}public Task<UpdateRelease> CheckAsync(string c,CancellationToken t)=>Task.FromResult<UpdateRelease>(new UpdateRelease{Version=ReleaseVersion.Parse("0.4.0"),Notes="Line one\nLine two"});public Task<string> DownloadAsync(UpdateRelease r,CancellationToken t)=>null;public void LaunchInstaller(string a,string b,string c){}}
}
