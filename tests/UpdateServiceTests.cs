/*
 * Tests UpdateService against an in-memory HTTP handler that serves byte arrays by request path.
 * The tests cover release selection across channels, the 404 message for the list, download
 * verification by digest and version, and the installer's name check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
namespace RealFat32.Tests {
[Collection("Ui")] public class UpdateServiceTests {
 sealed class Server : HttpMessageHandler {
  public Dictionary<string,byte[]> Files=new Dictionary<string,byte[]>();
  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage m,CancellationToken t){byte[] b;
   // Unknown paths answer 404, which drives the list-not-public case.
   return Task.FromResult(Files.TryGetValue(m.RequestUri.AbsolutePath,out b)?new HttpResponseMessage(HttpStatusCode.OK){Content=new ByteArrayContent(b)}:new HttpResponseMessage(HttpStatusCode.NotFound));}
 }
 /// <summary>
 /// An explicit releases URL means the environment variable is never consulted.
 /// </summary>
 static UpdateService Service(Server s)=>new UpdateService(new HttpClient(s),"http://h/releases");
 static byte[] Exe=>File.ReadAllBytes(typeof(UpdateService).Assembly.Location);
 static string Hex(byte[] b){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Every exe asset carries a digest of 64 'a's, so Check tests compare fields only and never
 /// download anything.
 /// </summary>
 static string Release(string tag,bool draft=false,string exe="RealFat32.exe")=>"{\"tag_name\":\""+tag+"\",\"draft\":"+(draft?"true":"false")+",\"body\":\"notes "+tag+"\",\"assets\":[{\"name\":\""+exe+"\",\"browser_download_url\":\"http://h/"+tag+"\",\"digest\":\"sha256:"+new string('a',64)+"\"},{\"name\":\"RealFat32.exe.sha256\",\"browser_download_url\":\"http://h/"+tag+".sha256\"}]}";
 static Task<UpdateRelease> Check(string channel,params string[] releases){
  var s=new Server();s.Files["/releases"]=System.Text.Encoding.UTF8.GetBytes("["+string.Join(",",releases)+"]");
  return Service(s).CheckAsync(channel,CancellationToken.None);}
 [Fact] public async Task CheckPicksTheNewestReleaseOfTheChannelNewerThanThisOne(){
  // The list mixes a draft, a non-version tag, a release whose asset is a zip, and two betas in
  // descending order.
  string[] all={Release("v9.0.0",draft:true),Release("nightly"),Release("v0.2.0"),Release("v2.0.0",exe:"RealFat32.zip"),Release("v0.4.0-beta.2"),Release("v0.4.0-beta.1"),Release("v0.5.0-alpha.1")};
  Assert.Null(await Check("stable",all));
  Assert.Null(await Check("alpha",Release("v0.3.0-alpha.1"),Release("v0.2.9")));
  // The alpha channel picks 0.5.0-alpha.1 from the same list.
  Assert.Equal("0.5.0-alpha.1",(await Check("alpha",all)).Version.Value);
  var beta=await Check("beta",all);
  // beta.2 wins over beta.1, and every field is copied through with the "sha256:" prefix removed.
  Assert.Equal(new[]{"0.4.0-beta.2","notes v0.4.0-beta.2","http://h/v0.4.0-beta.2",new string('a',64),"http://h/v0.4.0-beta.2.sha256"},new[]{beta.Version.Value,beta.Notes,beta.DownloadUrl,beta.Digest,beta.ChecksumUrl});
  // An empty server returns 404 for the list URL, which becomes InvalidOperationException.
  var e=await Assert.ThrowsAsync<InvalidOperationException>(()=>Service(new Server()).CheckAsync("stable",CancellationToken.None));
  Assert.Equal(Ui.T("El repositorio aún no está disponible públicamente."),e.Message);
 }
 [Theory]
 [InlineData("0.3.0-beta.1",true,null)]
 [InlineData("0.3.0-beta.1",false,"La verificación SHA256 de la actualización falló.")]
 [InlineData("0.3.1",true,"La versión descargada no coincide con la publicación.")]
 public async Task DownloadKeepsOnlyAVerifiedExeOfTheReleasedVersion(string version,bool digestMatches,string refusal){
  // The checksum file holds the hash followed by a file name, as the regex in DownloadAsync
  // expects.
  var s=new Server();s.Files["/exe"]=Exe;s.Files["/exe.sha256"]=System.Text.Encoding.ASCII.GetBytes(Hex(Exe)+"  RealFat32.exe\n");
  var r=new UpdateRelease{Version=ReleaseVersion.Parse(version),DownloadUrl="http://h/exe",ChecksumUrl="http://h/exe.sha256",Digest=digestMatches?null:new string('0',64)};
  var task=Service(s).DownloadAsync(r,CancellationToken.None);
  if(refusal!=null){Assert.Equal(Ui.T(refusal),(await Assert.ThrowsAsync<InvalidDataException>(()=>task)).Message);return;}
  // Digest becomes the lowercase hex taken from the checksum file.
  string path=await task;Assert.Equal(Exe,File.ReadAllBytes(path));Assert.Equal("RealFat32.exe",Path.GetFileName(path));Assert.Equal(Hex(Exe),r.Digest);
  Directory.Delete(Path.GetDirectoryName(path),true);
 }
 [Fact] public void LaunchInstallerRefusesAnExecutableWithAnotherName(){
  // With a null client and a null URL the service builds its own defaults; the "-old" name must be
  // refused.
  var e=Assert.Throws<InvalidOperationException>(()=>new UpdateService(null,null).LaunchInstaller("/tmp/x/RealFat32.exe","/opt/app/RealFat32-old.exe",new string('a',64)));
  Assert.Equal(Ui.T("El ejecutable debe llamarse RealFat32.exe para actualizarse."),e.Message);
 }
}
}
