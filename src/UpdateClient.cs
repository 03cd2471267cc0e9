/*
 * Checks a fixed HTTPS site for a release description, downloads the package it names into a fresh
 * staging folder and verifies its size, SHA-256 and assembly version, then hands the install to a
 * copy of the running executable. That copy runs Apply, which waits for the old process to end,
 * swaps the target file through a backup, and relaunches it. Check, Download and VerifyFile all
 * call Validate before acting. Check is throttled through the shared next, Busy and Available
 * fields, and raises Changed when it starts and when it ends. Cleanup removes staging folders
 * older than a day.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace MouseMileage {
 public sealed class UpdateClient:IDisposable {
  public const string Site="https://updates.example";
  /// <summary>
  /// 25 MiB, which is 26,214,400 bytes, is the largest release.size that Validate accepts.
  /// </summary>
  public const long MaxBytes=25*1024*1024;
  public static readonly Version Current=Assembly.GetExecutingAssembly().GetName().Version;
  public static string VersionText{get{return Current.ToString(3);}}
  public static string UpdateRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MouseMileage","updates");}}
  /// <summary>
  /// next starts 25 seconds after construction, so the first Tick does not check right away. The
  /// JSON limit matches the 16384-byte cap that Check applies to release.json.
  /// </summary>
  readonly HttpClient http; readonly string stagingRoot; readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=16384}; bool disposed; public event Action Changed; public bool Busy{get;private set;} public UpdateRelease Available{get;private set;} DateTime next=DateTime.UtcNow.AddSeconds(25);
  /// <summary>
  /// Redirects are off only for the default handler. A 3xx response then fails
  /// EnsureSuccessStatusCode, so requests never leave the validated host.
  /// </summary>
  public UpdateClient(HttpMessageHandler handler=null,string stagingRoot=null){this.stagingRoot=stagingRoot??UpdateRoot;http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false});http.Timeout=TimeSpan.FromSeconds(90);}
  public static bool Validate(UpdateRelease release){
   Version v; Uri u;
   // Bad data throws, while a valid release that is not newer returns false. The URL must be https
   // on Site's host and default port, with no user info, query or fragment, and must match
   // /releases/x.y.z[.w]/MouseWalk.exe. The sha256 must be 64 hex digits, and size must lie
   // between 1024 and MaxBytes.
   if(release==null||!Version.TryParse(release.version,out v)||v.Major<0||v.Build<0||!Uri.TryCreate(release.url,UriKind.Absolute,out u)||u.Scheme!="https"||u.Host!=new Uri(Site).Host||!u.IsDefaultPort||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||!Regex.IsMatch(u.AbsolutePath,@"^/releases/[0-9]+\.[0-9]+\.[0-9]+(?:\.[0-9]+)?/MouseWalk\.exe$")||!Regex.IsMatch(release.sha256??"","^[a-fA-F0-9]{64}$")||release.size<1024||release.size>MaxBytes)throw new InvalidDataException("업데이트 정보를 확인하지 못했습니다.");
   if(release.notes!=null&&release.notes.Length>2000)throw new InvalidDataException("업데이트 안내가 너무 깁니다.");
   return new Version(v.Major,v.Minor,v.Build,Math.Max(0,v.Revision))>Current;
  }
  /// <summary>
  /// All errors are swallowed. Check has already moved next six hours ahead, so a failed check also
  /// waits six hours before the next try.
  /// </summary>
  public async Task Tick(){if(!disposed&&!Busy&&DateTime.UtcNow>=next)try{await Check().ConfigureAwait(false);}catch{}}
  /// <summary>
  /// The single 12-second token covers both the headers and the body read. If Validate throws,
  /// Available keeps its previous value; if the release is not newer, Available becomes null.
  /// </summary>
  public async Task Check(){if(disposed||Busy)return;Busy=true;next=DateTime.UtcNow.AddHours(6);Notify();try{using(var request=new HttpRequestMessage(HttpMethod.Get,Site+"/release.json")){request.Headers.CacheControl=new System.Net.Http.Headers.CacheControlHeaderValue{NoCache=true};using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(12)))using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false)){response.EnsureSuccessStatusCode();var raw=await ReadBounded(response,16384,timeout.Token,null).ConfigureAwait(false);var release=json.Deserialize<UpdateRelease>(Encoding.UTF8.GetString(raw));Available=Validate(release)?release:null;}}}finally{Busy=false;Notify();}}
  /// <summary>
  /// Each download gets its own 32-hex-digit folder, the pattern that Apply and Cleanup look for.
  /// On failure only package.exe is deleted, and Cleanup later removes the folder.
  /// </summary>
  public async Task<string> Download(UpdateRelease release,IProgress<int> progress){if(!Validate(release))throw new InvalidOperationException("이미 최신 버전입니다.");string dir=Path.Combine(stagingRoot,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);string path=Path.Combine(dir,"package.exe");try{using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(90)))using(var response=await http.GetAsync(release.url,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false)){response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=release.size)throw new InvalidDataException("다운로드 크기가 다릅니다. 다시 시도해 주세요.");byte[] data=await ReadBounded(response,release.size,timeout.Token,progress).ConfigureAwait(false);File.WriteAllBytes(path,data);}VerifyFile(path,release);return path;}catch{TryDelete(path);throw;}}
  /// <summary>
  /// Percent is bytes read times 100 divided by limit, so 5,000,000 of 25,000,000 bytes reports 20.
  /// A body shorter than limit passes here; VerifyFile's length check catches it.
  /// </summary>
  static async Task<byte[]> ReadBounded(HttpResponseMessage response,long limit,CancellationToken token,IProgress<int> progress){using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var output=new MemoryStream()){var b=new byte[64*1024];int n;while((n=await input.ReadAsync(b,0,b.Length,token).ConfigureAwait(false))>0){if(output.Length+n>limit)throw new InvalidDataException("다운로드 크기 제한을 초과했습니다.");output.Write(b,0,n);if(progress!=null)progress.Report((int)(output.Length*100/limit));}return output.ToArray();}}
  /// <summary>
  /// GetAssemblyName throws for a file that is not a .NET assembly. The expected revision is
  /// treated as 0 when absent.
  /// </summary>
  public static void VerifyFile(string path,UpdateRelease release){Validate(release);if(new FileInfo(path).Length!=release.size)throw new InvalidDataException("파일이 끝까지 다운로드되지 않았습니다.");using(var s=File.OpenRead(path))using(var sha=SHA256.Create()){string hash=BitConverter.ToString(sha.ComputeHash(s)).Replace("-","");if(!hash.Equals(release.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("업데이트 파일 검증에 실패했습니다.");}Version expected=new Version(release.version);Version actual=AssemblyName.GetAssemblyName(path).Version;if(actual.Major!=expected.Major||actual.Minor!=expected.Minor||actual.Build!=expected.Build||actual.Revision!=Math.Max(0,expected.Revision))throw new InvalidDataException("업데이트 버전이 일치하지 않습니다.");}
  /// <summary>
  /// Embedded quotes are removed rather than escaped.
  /// </summary>
  public static string Quote(string text){return "\""+text.Replace("\"","")+"\"";}
  /// <summary>
  /// The start time stored in job.json lets Apply tell this process apart from a later one that
  /// reuses its pid.
  /// </summary>
  public static void LaunchInstaller(string package,UpdateRelease release){VerifyFile(package,release);string dir=Path.GetDirectoryName(package);string updater=Path.Combine(dir,"updater.exe");string job=Path.Combine(dir,"job.json");File.Copy(Application.ExecutablePath,updater,true);using(var p=Process.GetCurrentProcess()){File.WriteAllText(job,new JavaScriptSerializer().Serialize(new UpdateJob{target=Application.ExecutablePath,pid=p.Id,started=p.StartTime.ToUniversalTime().Ticks,release=release}));}Process.Start(new ProcessStartInfo(updater,"--apply-update "+Quote(job)){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden});}
  /// <summary>
  /// The staged copy sits beside the target so that File.Replace works within one folder. If launch
  /// throws after the swap, the backup is restored. The finally block removes the staged file if
  /// the swap never happened.
  /// </summary>
  public static void ReplaceAndLaunch(string package,string target,UpdateRelease release,Action<string> launch){VerifyFile(package,release);string staged=target+".update-"+Guid.NewGuid().ToString("N");string backup=staged+".bak";bool replaced=false;try{File.Copy(package,staged);VerifyFile(staged,release);File.Replace(staged,target,backup);replaced=true;launch(target);TryDelete(backup);}catch{if(replaced&&File.Exists(backup))File.Replace(backup,target,null);throw;}finally{TryDelete(staged);}}
  /// <summary>
  /// An ArgumentException from GetProcessById means the old process is gone. If the start time
  /// differs, the pid was reused and no wait happens. Once started is set, any failure relaunches
  /// the existing target. Apply returns 0 on success and 1 on failure.
  /// </summary>
  public static int Apply(string jobFile){string target=null;bool started=false;try{var dir=Path.GetDirectoryName(Path.GetFullPath(jobFile));if(!dir.StartsWith(Path.GetFullPath(UpdateRoot)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(Path.GetFileName(dir),"^[a-f0-9]{32}$")||Path.GetFileName(jobFile)!="job.json"||new FileInfo(jobFile).Length>32768)throw new InvalidDataException("업데이트 경로가 올바르지 않습니다.");var job=new JavaScriptSerializer().Deserialize<UpdateJob>(File.ReadAllText(jobFile));target=Path.GetFullPath(job.target);if(!Path.IsPathRooted(job.target)||Path.GetExtension(target).ToLowerInvariant()!=".exe"||target.StartsWith(Path.GetFullPath(UpdateRoot)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("설치 경로가 올바르지 않습니다.");try{using(var old=Process.GetProcessById(job.pid))if(old.StartTime.ToUniversalTime().Ticks==job.started&&!old.WaitForExit(30000))throw new IOException("앱이 아직 종료되지 않았습니다. 잠시 후 다시 업데이트해 주세요.");}catch(ArgumentException){}started=true;ReplaceAndLaunch(Path.Combine(dir,"package.exe"),target,job.release,p=>Process.Start(new ProcessStartInfo(p){UseShellExecute=true}));TryDelete(Path.Combine(dir,"package.exe"));TryDelete(jobFile);return 0;}catch(Exception error){if(started&&target!=null)try{Process.Start(new ProcessStartInfo(target){UseShellExecute=true});}catch{}MessageBox.Show("업데이트를 적용하지 못했습니다. 기존 앱과 기록은 유지됩니다.\n"+error.Message,"MouseWalk 업데이트",MessageBoxButtons.OK,MessageBoxIcon.Information);return 1;}}
  /// <summary>
  /// Only folders whose names are 32 hex digits and whose last write is more than a day old are
  /// deleted. All errors are ignored.
  /// </summary>
  public static void Cleanup(){try{if(Directory.Exists(UpdateRoot))foreach(string d in Directory.GetDirectories(UpdateRoot))if(Regex.IsMatch(Path.GetFileName(d),"^[a-f0-9]{32}$")&&Directory.GetLastWriteTimeUtc(d)<DateTime.UtcNow.AddDays(-1))try{Directory.Delete(d,true);}catch{}}catch{}}
  static void TryDelete(string path){try{File.Delete(path);}catch{}}
  /// <summary>
  /// Because the awaits use ConfigureAwait(false), handlers may run on a thread-pool thread.
  /// </summary>
  void Notify(){if(!disposed&&Changed!=null)Changed();}
  /// <summary>
  /// Dispose does not wait for a Check in progress; the disposed flag only stops later Tick, Check
  /// and Notify calls.
  /// </summary>
  public void Dispose(){disposed=true;http.Dispose();}
 }
}
