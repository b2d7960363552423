/*
 * Starts the built program and its embedded update worker as separate mono processes to test
 * screenshot options, asset export and file replacement, and calls Preferences directly to test
 * saving and loading settings. The class is in the "Ui" collection, which xUnit runs apart from
 * its other collections, so tests touching the shared static Ui values don't run at the same time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Xunit;
namespace RealFat32.Tests {
[Collection("Ui")] public class ProgramTests {
 static string Exe=>typeof(UpdateService).Assembly.Location;
 static string Temp(){string dir=Path.Combine(Path.GetTempPath(),"rf32-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);return dir;}
 /// <summary>
 /// Without display, DISPLAY is removed from the child's environment; each run must end within 90
 /// seconds.
 /// </summary>
 static int Run(string args,bool display=true){var start=new ProcessStartInfo("mono",args){UseShellExecute=false};if(!display)start.EnvironmentVariables.Remove("DISPLAY");using(var p=Process.Start(start)){Assert.True(p.WaitForExit(90000));return p.ExitCode;}}
 [Theory][InlineData("--screenshot","--night",776)][InlineData("--success-screenshot","--lang=pt",620)][InlineData("--confirm-screenshot","--lang=en",560)]
 public void ScreenshotOptionsSaveTheWindow(string option,string look,int width){
  // Widths up to 40 pixels above the expected value are accepted.
  string png=Path.Combine(Temp(),"shot.png");Assert.Equal(0,Run($"\"{Exe}\" {option} {png} {look}"));using(var shot=new Bitmap(png))Assert.InRange(shot.Width,width,width+40);}
 [Fact] public void ExportAssetsWritesTheBrandImagesAndTheIconTheWindowCarries(){
  string dir=Temp();Assert.Equal(0,Run($"\"{Exe}\" --export-assets {dir}"));
  using(var icon=new Icon(Path.Combine(dir,"RealFat32.ico"),48,48))Assert.Equal(48,icon.Width);
  // (2,2) is in the banner margin; (75,130) lies inside the 132-pixel mark at (66,66), left of the
  // "32" text and above the slot.
  using(var banner=new Bitmap(Path.Combine(dir,"banner-night.png"))){Assert.Equal(Brand.Background.ToArgb(),banner.GetPixel(2,2).ToArgb());Assert.Equal(Brand.Accent.ToArgb(),banner.GetPixel(75,130).ToArgb());}
  Assert.NotNull(typeof(UpdateService).Assembly.GetManifestResourceStream("RealFat32.ico"));}
 [Fact] public void SettingsAreSavedAndAppliedAtOnce(){
  string path=Path.Combine(Temp(),"RealFat32","settings.txt");
  // Save changes Ui.Language and Ui.Night at once; the finally block resets them to "es" and
  // false.
  try{Preferences.Save(path,"pt",true,"beta");Assert.Equal(("pt",true),(Ui.Language,Ui.Night));
   // A missing file with a German culture gives "auto", which resolves to "en", plus default night
   // and channel values.
   Preferences.Load(path+".none",new CultureInfo("de-DE"));Assert.Equal(("auto","en",false,"stable"),(Preferences.LanguageChoice,Ui.Language,Ui.Night,Preferences.UpdateChannel));
   Preferences.Load(path,new CultureInfo("es-ES"));Assert.Equal(("pt","pt",true,"beta"),(Preferences.LanguageChoice,Ui.Language,Ui.Night,Preferences.UpdateChannel));
   // Save rejects "fr" as a language.
   Assert.Throws<ArgumentException>(()=>Preferences.Save(path,"fr",false));}
  finally{Ui.Language="es";Ui.Night=false;}}
 [Theory][InlineData(true)][InlineData(false)]
 public void UpdateWorkerReplacesTheExecutableOnlyWhenTheDigestMatches(bool match){
  string dir=Temp(),target=Path.Combine(dir,"RealFat32.exe"),source=Path.Combine(Temp(),"RealFat32.exe"),worker=Path.Combine(dir,"UpdateWorker.exe");
  using(var resource=typeof(UpdateService).Assembly.GetManifestResourceStream("UpdateWorker.exe"))using(var file=File.Create(worker))resource.CopyTo(file);
  File.WriteAllText(target,"old");File.Copy(worker,source);
  // A mismatching digest is 64 zeros.
  string digest=match?BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(source))).Replace("-",""):new string('0',64);
  // Passes pid 999999 and start time 0; the worker must exit 0 on a match and 1 otherwise.
  Assert.Equal(match?0:1,Run($"\"{worker}\" 999999 0 \"{target}\" \"{source}\" {digest} es",false));
  // On a match the target holds the new bytes and a .previous copy exists; otherwise the target
  // keeps its old content and no .previous appears.
  Assert.Equal(match?File.ReadAllBytes(source):new byte[]{111,108,100},File.ReadAllBytes(target));Assert.Equal(match,File.Exists(target+".previous"));}
}
}
