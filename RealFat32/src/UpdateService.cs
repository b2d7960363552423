/*
 * Finds, downloads and hands off application updates from a releases JSON list. CheckAsync keeps
 * the highest non-draft release in the chosen channel that is newer than the running version and
 * carries a RealFat32.exe asset. DownloadAsync saves that asset in a new temp directory and checks
 * its SHA-256 and assembly version against the release, deleting the directory on any failure.
 * LaunchInstaller extracts the embedded UpdateWorker.exe and starts it with this process's id and
 * start time, both paths and the verified digest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace RealFat32 {
sealed class UpdateService {
 readonly HttpClient http;readonly string url;
 public UpdateService(HttpClient client,string releasesUrl){
  if(client==null){client=new HttpClient();client.DefaultRequestHeaders.UserAgent.ParseAdd("RealFat32/"+ReleaseInfo.Version);}
  // The URL comes from the argument, then the environment variable, then the repository; a
  // supplied client is used as given, with no User-Agent added.
  http=client;url=releasesUrl??Environment.GetEnvironmentVariable("REALFAT32_RELEASES_URL")??"https://api.github.com/repos/"+ReleaseInfo.Repository+"/releases";}
 async Task<HttpContent> Get(string address,CancellationToken token){
  var response=await http.GetAsync(address,token);
  // A 404 becomes the "repository not public" error only for the releases list; a 404 on an asset
  // goes through EnsureSuccessStatusCode.
  if(response.StatusCode==HttpStatusCode.NotFound&&address==url)throw new InvalidOperationException(Ui.T("El repositorio aún no está disponible públicamente."));
  return response.EnsureSuccessStatusCode().Content;}
 /// <summary>
 /// Returns null for a missing key or a non-string value.
 /// </summary>
 static string S(IDictionary<string,object> d,string key){object v;return d.TryGetValue(key,out v)?v as string:null;}
 public async Task<UpdateRelease> CheckAsync(string channel,CancellationToken token){
  // MaxJsonLength is raised because JavaScriptSerializer's default limit can reject a long release
  // list.
  var list=new JavaScriptSerializer{MaxJsonLength=int.MaxValue}.Deserialize<List<Dictionary<string,object>>>(await (await Get(url,token)).ReadAsStringAsync());
  var current=ReleaseVersion.Parse(ReleaseInfo.Version);UpdateRelease best=null;object v;
  foreach(var r in list){
   var version=ReleaseVersion.Parse(S(r,"tag_name"));
   // Because each candidate must beat the current best, the list's order does not affect the
   // result.
   if(r.TryGetValue("draft",out v)&&true.Equals(v)||version==null||!version.InChannel(channel)||version.CompareTo(current)<=0||version.CompareTo(best?.Version)<=0)continue;
   // A missing or non-array assets value becomes an empty list, and entries that aren't JSON
   // objects are dropped.
   var assets=((r.TryGetValue("assets",out v)?v as IEnumerable:null)??new object[0]).OfType<Dictionary<string,object>>().ToList();
   var exe=assets.FirstOrDefault(a=>S(a,"name")=="RealFat32.exe");var sum=assets.FirstOrDefault(a=>S(a,"name")=="RealFat32.exe.sha256");
   if(exe==null)continue;string digest=S(exe,"digest");
   // Digest is kept only with a "sha256:" prefix, which is stripped (7 characters); otherwise
   // DownloadAsync falls back to the checksum asset.
   best=new UpdateRelease{Version=version,Notes=S(r,"body"),DownloadUrl=S(exe,"browser_download_url"),Digest=digest!=null&&digest.StartsWith("sha256:")?digest.Substring(7):null,ChecksumUrl=sum==null?null:S(sum,"browser_download_url")};
  }
  return best;}
 /// <summary>
 /// Each call gets its own GUID-named directory, and the caller owns its cleanup.
 /// </summary>
 static string Temp(string name){string dir=Path.Combine(Path.GetTempPath(),"RealFat32-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);return Path.Combine(dir,name);}
 public async Task<string> DownloadAsync(UpdateRelease r,CancellationToken token){
  string path=Temp("RealFat32.exe");
  try{
   byte[] data=await (await Get(r.DownloadUrl,token)).ReadAsByteArrayAsync();File.WriteAllBytes(path,data);
   // The regex takes the first standalone 64-digit hex token, so a "<hash>  RealFat32.exe" line
   // works.
   string digest=r.Digest??Regex.Match(r.ChecksumUrl==null?"":await (await Get(r.ChecksumUrl,token)).ReadAsStringAsync(),"\\b[0-9a-fA-F]{64}\\b").Value;
   // The comparison ignores case because BitConverter produces uppercase hex.
   using(var sha=SHA256.Create())if(!BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").Equals(digest,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(Ui.T("La verificación SHA256 de la actualización falló."));
   Version found=null;try{found=AssemblyName.GetAssemblyName(path).Version;}catch(BadImageFormatException){}
   // Assembly Major.Minor.Build must equal the release's Major.Minor.Patch and revision is
   // ignored; a file with no readable assembly version gives null and is refused.
   if(found==null||found.Major!=r.Version.Major||found.Minor!=r.Version.Minor||found.Build!=r.Version.Patch)throw new InvalidDataException(Ui.T("La versión descargada no coincide con la publicación."));
   // Digest is replaced by the value that actually matched, for the caller to pass on to
   // LaunchInstaller.
   r.Digest=digest;return path;
  }catch{Directory.Delete(Path.GetDirectoryName(path),true);throw;}}
 public void LaunchInstaller(string installer,string executablePath,string digest){
  // The name check runs before anything is extracted.
  if(Path.GetFileName(executablePath)!="RealFat32.exe")throw new InvalidOperationException(Ui.T("El ejecutable debe llamarse RealFat32.exe para actualizarse."));
  string worker=Temp("UpdateWorker.exe");
  using(var resource=typeof(UpdateService).Assembly.GetManifestResourceStream("UpdateWorker.exe"))using(var file=File.Create(worker))resource.CopyTo(file);
  // Arguments are pid, UTC start-time ticks, the quoted executable and installer paths, the digest
  // and the language; the Process object is disposed at once and this process does not wait.
  using(var self=Process.GetCurrentProcess())using(Process.Start(new ProcessStartInfo(worker,string.Join(" ",self.Id,self.StartTime.ToUniversalTime().Ticks,"\""+executablePath+"\"","\""+installer+"\"",digest,Ui.Language)){UseShellExecute=false})){}}
}
}
