/*
 * Keeps a local record of mouse travel in pixels and brings its pending per-day totals to a
 * leaderboard server. The record is pushed by POST /sync and, while the schedule and server allow,
 * by a live connection that receives board updates and publishes pending days. Tick drives
 * everything: it applies queued live messages, starts automatic syncs when due, and reconnects or
 * publishes on the live link. The Busy flag serialises syncs, and the nextAutomatic, nextConnect
 * and nextPublish timestamps schedule the work. A generation counter tags live messages so that
 * output from a dropped connection is discarded. ShutdownAsync waits briefly for an in-flight
 * sync, then attempts one last forced sync.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MouseMileage {
 public sealed class OnlineClient : IDisposable {
  public const string ServerUrl = "https://mouse-walk.example";
  /// <summary>
  /// Set when a nickname is chosen and sent as rename on every sync until one succeeds; while set,
  /// ApplyBoard does not overwrite the local nickname with the server's.
  /// </summary>
  bool renamePending;
  readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };
  /// <summary>
  /// lastAttempt is the start of the last sync; MinValue means no cooldown, which is why
  /// JoinOrRename and LinkDevice reset it before syncing. lastPublish is the last successful live
  /// send and bounds server-requested publish times.
  /// </summary>
  DateTime lastAttempt = DateTime.MinValue, lastPublish = DateTime.MinValue;
  /// <summary>
  /// Live reconnect delay: it doubles on each failure (5, 10, 20, 40, 60, capped at 60) and resets
  /// to 5 on a valid board message.
  /// </summary>
  int retrySeconds = 5;
  public readonly OnlineState State;
  readonly OnlineStore store;
  readonly HttpClient http;
  readonly string cachePath;
  public BoardReply Board;
  DateTime nextAutomatic, nextPublish, nextConnect, liveOpened;
  readonly Func<ILiveConnection> liveFactory;
  ILiveConnection liveConnection;
  readonly ConcurrentQueue<LiveMessage> liveMessages = new ConcurrentQueue<LiveMessage>();
  CancellationTokenSource liveCancellation,requestCancellation;
  /// <summary>
  /// Bumped by every connect and every StopLive; DrainLiveMessages drops messages carrying an older
  /// value.
  /// </summary>
  int liveGeneration;
  /// <summary>
  /// ticking blocks a second Tick from starting while the first is awaiting.
  /// </summary>
  bool liveSupported,ticking,shuttingDown;
  /// <summary>
  /// The task most recently started by StartSync, which ShutdownCore waits on.
  /// </summary>
  Task<bool> checkpointTask;
  Task shutdownTask;
  readonly Func<DateTime> utcNow;
  bool disposed;
  /// <summary>
  /// A caller-supplied handler without a factory leaves liveFactory null, which disables live
  /// entirely. On first run, the legacy value is the counter total minus today's distance, floored,
  /// and today counts only if the counter's day matches: total 1500.7 and today 300.2 give Legacy
  /// 1200 and 300.2 for today.
  /// </summary>
  public OnlineClient(string folder, DistanceCounter counter, HttpMessageHandler handler = null, ISecretProtection protection = null, Func<DateTime> utcNow = null, Func<ILiveConnection> liveFactory = null) {
   this.utcNow = utcNow ?? (() => DateTime.UtcNow);
   // The first automatic sync, publish and connect all fall due five seconds after construction.
   nextAutomatic = CurrentUtc.AddSeconds(5);
   this.liveFactory = liveFactory ?? (handler == null ? (Func<ILiveConnection>)(() => new LiveConnection()) : null);
   nextPublish = nextConnect = nextAutomatic; store = new OnlineStore(folder, protection); State = store.Load();
   if (State == null) { State = new OnlineState(); double today = counter.Day.Date == SyncSchedule.Korea(CurrentUtc).Date ? counter.Today : 0; State.Legacy = (long)Math.Floor(Math.Max(0, counter.Total - today)); State.Days[SyncSchedule.Day(CurrentUtc)] = today; }
   cachePath = Path.Combine(folder, "leaderboard.json");
   // Any failure to read or parse the cached board simply leaves Board null.
   try { Board = json.Deserialize<BoardReply>(File.ReadAllText(cachePath)); } catch { }
   ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
   // The default handler returns redirect responses as they are instead of following them.
   http = handler == null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) : new HttpClient(handler);
   // The 2 MiB buffer matches the serializer's MaxJsonLength.
   http.Timeout = TimeSpan.FromSeconds(12); http.MaxResponseContentBufferSize = 2 * 1024 * 1024;
   if (State.Enrolled) Status = Board == null ? "연결되면 기록을 가져올게요" : "마지막으로 받아온 기록이에요";
  }
  void Notify() { if (!disposed && Changed != null) Changed(); }
  #region Public behavior
  public void Save() { store.Save(State); }
  public void Record(double pixels) { State.Add(pixels, CurrentUtc); }
  public DateTime CurrentUtc => utcNow();
  /// <summary>
  /// Example: a last attempt 2.3 s ago leaves 2.7 s, shown as 3.
  /// </summary>
  public int ManualCooldownSeconds => lastAttempt == DateTime.MinValue ? 0 : Math.Max(0, (int)Math.Ceiling((lastAttempt.AddSeconds(5) - CurrentUtc).TotalSeconds));
  /// <summary>
  /// When live is usable, the next time is the publish time if connected and the reconnect time
  /// otherwise; it is clamped to now and then passed to SyncSchedule.NextAllowed.
  /// </summary>
  public DateTime NextAutomaticAt(DateTime now) { var next = nextAutomatic; if (liveSupported && State.Registered && liveFactory != null) next = liveConnection != null && liveConnection.Connected ? nextPublish : nextConnect; if (next < now) next = now; return SyncSchedule.NextAllowed(next); }
  public int SecondsUntilAutomatic(DateTime now) { return Math.Max(0, (int)Math.Ceiling((NextAutomaticAt(now) - now).TotalSeconds)); }
  #endregion
  #region Identity
  /// <summary>
  /// The name is validated after NFKC normalisation and trimming, before the Busy check, so a bad
  /// name throws even during a sync, while a valid one is silently ignored then. First enrolment
  /// creates an id and a 64-hex-character token from 32 random bytes.
  /// </summary>
  public async Task JoinOrRename(string nickname) {
   nickname = nickname.Normalize(NormalizationForm.FormKC).Trim();
   if (!Regex.IsMatch(nickname, @"^[\p{L}\p{N}_ .-]{2,16}$")) throw new ArgumentException("닉네임은 글자·숫자·공백·_ . - 를 사용해 2~16자로 정해 주세요.");
   if (Busy) return;
   if (!State.Enrolled) {
    State.Id = Guid.NewGuid().ToString("N"); var random = new byte[32]; using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random); State.Token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
   }
   State.Nickname = nickname; renamePending = true; Save(); lastAttempt = DateTime.MinValue; await Sync(true);
  }
  /// <summary>
  /// Syncs first so the account exists on the server and rethrows any sync error. It then posts
  /// /link and returns the reply's code if present, syncing again afterwards. An unreadable body
  /// becomes an empty dictionary, so the generic message is thrown.
  /// </summary>
  public async Task<string> LinkDevice(string kind, string code = null) {
   if (Busy) throw new InvalidOperationException("기록 업데이트가 끝난 뒤 다시 시도해 주세요.");
   if (!State.Enrolled) throw new InvalidOperationException("먼저 별명을 정하고 랭킹에 참여해 주세요.");
   lastAttempt = DateTime.MinValue;
   await Sync(true); if (LastError != null) throw new InvalidOperationException(LastError);
   Busy = true; Notify();
   string returned = null;
   try {
    using (var request = new HttpRequestMessage(HttpMethod.Post, ServerUrl + "/link")) {
     request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", State.Token);
     request.Content = new StringContent(json.Serialize(new { id = State.Id, kind = kind, code = code }), Encoding.UTF8, "application/json");
     using (var response = await http.SendAsync(request)) {
      var text = await response.Content.ReadAsStringAsync(); Dictionary<string, object> data = null; try { data = json.Deserialize<Dictionary<string, object>>(text); } catch { } if (data == null) data = new Dictionary<string, object>();
      if (!response.IsSuccessStatusCode || !data.ContainsKey("ok") || !(bool)data["ok"]) throw new InvalidOperationException(data.ContainsKey("error") ? (string)data["error"] : "연결하지 못했어요.");
      if (data.ContainsKey("code")) returned = (string)data["code"];
     }
    }
   } finally { Busy = false; Notify(); }
   lastAttempt = DateTime.MinValue; await Sync(true); return returned;
  }
  /// <summary>
  /// Only four kinds are accepted, and the name is checked only for create (2–20 characters).
  /// Passing an action bypasses the five-second cooldown in SyncCore; the result is false if the
  /// sync failed or could not start.
  /// </summary>
  public async Task<bool> ChangeTeam(string kind, string id, string name = null) {
   if (Busy) throw new InvalidOperationException("업데이트가 끝난 뒤 다시 시도해 주세요.");
   if (!State.Enrolled) throw new InvalidOperationException("먼저 닉네임을 정하고 랭킹에 참여해 주세요.");
   if (kind != "create" && kind != "join" && kind != "leave" && kind != "delete") throw new ArgumentException("팀 요청을 확인해 주세요.");
   if (kind == "create") { name = (name ?? "").Normalize(NormalizationForm.FormKC).Trim(); if (!Regex.IsMatch(name, @"^[\p{L}\p{N}_ .-]{2,20}$")) throw new ArgumentException("팀 이름은 글자·숫자·공백·_ . - 를 사용해 2~20자로 정해 주세요."); }
   return await StartSync(true, new TeamAction { kind = kind, id = id, name = name });
  }
  #endregion
  #region Synchronization
  public async Task Tick() {
   var currentUtc = CurrentUtc;
   if (disposed || shuttingDown || ticking) return;
   ticking = true;
   try {
    DrainLiveMessages();
    if (!State.Enrolled) return;
    // Outside the automatic window reported by SyncSchedule, the live link is closed and nothing
    // runs.
    if (!SyncSchedule.AutomaticAllowed(currentUtc)) { StopLive(); return; }
    if (!Busy && currentUtc >= nextAutomatic) await StartSync(false, null);
    if (disposed || shuttingDown || Busy || !State.Registered || !liveSupported || liveFactory == null) return;
    // Watchdog: if more than 180 s pass since the later of the last board message and the open
    // time, the link is rebuilt.
    if (liveConnection != null && liveConnection.Connected && (currentUtc - (LastLiveUtc >= liveOpened ? LastLiveUtc : liveOpened)).TotalSeconds > 180) LiveFailed("실시간 연결을 다시 준비하고 있어요.");
    if (liveConnection == null && currentUtc >= nextConnect) await ConnectLive();
    // Drained again so messages from a freshly opened link are applied before publishing.
    DrainLiveMessages();
    if (liveConnection != null && liveConnection.Connected && CurrentUtc >= nextPublish) await PublishLive();
   } finally { ticking = false; }
  }
  public Task Sync(bool manual) { return StartSync(manual, null, false); }
  /// <summary>
  /// Returns false at once when busy or disposed; otherwise stores the task so shutdown can wait on
  /// it.
  /// </summary>
  Task<bool> StartSync(bool manual, TeamAction action, bool force = false, CancellationToken cancellation = default(CancellationToken)) {
   if (Busy || disposed) return Task.FromResult(false);
   checkpointTask = SyncCore(manual, action, force, cancellation);
   return checkpointTask;
  }
  async Task<bool> SyncCore(bool manual, TeamAction action, bool force, CancellationToken cancellation) {
   if (disposed || Busy) return false;
   if (!State.Enrolled) { Status = "닉네임을 정하면 랭킹에 참여할 수 있어요"; Notify(); return false; }
   var now = CurrentUtc;
   if (!manual && (!SyncSchedule.AutomaticAllowed(now) || now < nextAutomatic)) return false;
   // The five-second cooldown also applies to manual syncs unless forced or carrying a team
   // action.
   if (!force && action == null && (now - lastAttempt).TotalSeconds < 5) { Status = "잠깐만요, 5초 뒤에 다시 눌러 주세요"; Notify(); return false; }
   // nextAutomatic is pushed 600 s ahead before the request so ticks during it do not queue
   // another; the result paths overwrite it.
   Busy = true; lastAttempt = now; nextAutomatic = now.AddSeconds(600); LastError = null; LastCheckpointError = null; Offline = false; Status = "기록을 업데이트하는 중…"; Notify();
   // Pending days are captured before sending, and Accept(pending) marks only those, so distance
   // recorded during the request stays pending.
   var pending = State.Pending(); var nickname = State.Nickname;
   // The linked source lets ShutdownCore cancel through requestCancellation while the caller's
   // token still applies.
   var localCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation); requestCancellation = localCancellation;
   try {
    Save();
    var request = new {
     version = 2, id = State.Id, nickname = nickname, rename = renamePending, replace = !State.Registered,
     first = State.Legacy, days = pending, action = action
    };
    using (var message = new HttpRequestMessage(HttpMethod.Post, ServerUrl + "/sync")) {
     message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", State.Token);
     message.Content = new StringContent(json.Serialize(request), Encoding.UTF8, "application/json");
     using (var response = await http.SendAsync(message, localCancellation.Token)) {
      string content = await response.Content.ReadAsStringAsync();
      BoardReply reply;
      try {
       reply = json.Deserialize<BoardReply>(content);
      } catch { throw new Exception("서버 응답을 읽지 못했어요. 잠시 후 다시 시도해 주세요."); }
      // A 401 or 403 turns live off until a later successful sync re-enables it.
      if (!response.IsSuccessStatusCode || reply == null || !reply.ok) { if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden) { liveSupported = false; StopLive(); } throw new Exception(reply!=null&&!string.IsNullOrEmpty(reply.error)?reply.error:"서버 연결을 잠시 쉬고 있어요."); }
      if(reply.today==null||reply.week==null||reply.total==null) throw new Exception("서버 응답을 읽지 못했어요.");
      if(action!=null&&reply.teams==null) throw new Exception("팀 기능을 준비 중이에요. 잠시 후 다시 시도해 주세요.");
      State.Registered = true; renamePending = false; State.Accept(pending); ApplyBoard(reply); Save(); try{AtomicFile.Write(cachePath, content);}catch{}
      // A checkpoint interval of at least 600 s enables live with a 600 s sync interval; otherwise
      // intervalSeconds is clamped to 60–3600, so 30 becomes 60 and 7200 becomes 3600.
      LastSuccessUtc = CurrentUtc; Status = "기록이 동기화되었습니다."; liveSupported=reply.checkpointSeconds>=600; nextAutomatic = CurrentUtc.AddSeconds(liveSupported ? 600 : Math.Max(60, Math.Min(3600, reply.intervalSeconds)));
      // After a full batch of 60 days with more still pending, the next sync comes in five
      // seconds.
      if (pending.Length == 60 && State.Pending().Length > 0) nextAutomatic = CurrentUtc.AddSeconds(5);
      if(!liveSupported) StopLive(); if(action != null || manual) nextPublish = CurrentUtc;
     }
    }
   } catch (Exception error) { Offline = error is HttpRequestException || error is TaskCanceledException; LastError = error.Message; LastCheckpointError = error.Message; nextAutomatic = CurrentUtc.AddSeconds(60); Status = Offline ? "연결되면 다시 동기화할게요 · 기록은 안전하게 보관 중" : error.Message; }
   finally { if(requestCancellation == localCancellation) requestCancellation = null; localCancellation.Dispose(); Busy = false; Notify(); }
   return LastError == null;
  }
  #endregion
  #region Live
  sealed class LiveMessage { public int Generation; public string Text; public bool Closed; }
  /// <summary>
  /// A failing factory counts as a live failure. nextConnect moves 30 s ahead, and connecting has
  /// an 8 s timeout against the server URL with the scheme swapped to wss. After connecting, state
  /// is rechecked because shutdown, StopLive or the schedule may have changed during the await.
  /// </summary>
  async Task ConnectLive() {
   ILiveConnection connection;
   try { connection = liveFactory(); if (connection == null) throw new InvalidOperationException(); } catch { LiveFailed("이 PC에서 실시간 연결을 준비하지 못했어요. 기록은 계속 보관돼요."); return; }
   liveConnection = connection; var cancellation = new CancellationTokenSource(); liveCancellation = cancellation; int generation = ++liveGeneration; liveOpened = CurrentUtc; LastLiveUtc = DateTime.MinValue; nextConnect = CurrentUtc.AddSeconds(30);
   try {
    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token)) {
     timeout.CancelAfter(8000);
     await connection.Connect(new Uri(ServerUrl.Replace("https://", "wss://") + "/live?id=" + Uri.EscapeDataString(State.Id)), State.Token, timeout.Token);
    }
    if (disposed || shuttingDown || liveConnection != connection || !SyncSchedule.AutomaticAllowed(CurrentUtc)) { if (liveConnection == connection) StopLive(); return; }
    // Publishes immediately and starts the receive loop without awaiting it.
    nextPublish = CurrentUtc; ReceiveLive(connection, generation, cancellation.Token);
   } catch (Exception) { if (liveConnection == connection && !disposed && !shuttingDown) LiveFailed("실시간 연결을 기다리고 있어요. 기록은 이 PC에 보관돼요."); }
  }
  /// <summary>
  /// Continuations may run on a pool thread, so the loop only enqueues, and Tick applies
  /// everything. A null text means the peer closed, which ends the loop; an exception, unless
  /// cancelled, queues a close marker.
  /// </summary>
  async void ReceiveLive(ILiveConnection connection, int generation, CancellationToken cancellation) {
   try {
    while (!cancellation.IsCancellationRequested) {
     string text = await connection.Receive(cancellation).ConfigureAwait(false);
     if (cancellation.IsCancellationRequested) return;
     // Drops the oldest messages while eight or more are waiting.
     LiveMessage dropped; while (liveMessages.Count >= 8 && liveMessages.TryDequeue(out dropped)) { }
     liveMessages.Enqueue(new LiveMessage { Generation = generation, Text = text, Closed = text == null }); if (text == null) return;
    }
   } catch (Exception) { if (!cancellation.IsCancellationRequested) liveMessages.Enqueue(new LiveMessage { Generation = generation, Closed = true }); }
  }
  void DrainLiveMessages() {
   LiveMessage message; bool changed = false;
   while (liveMessages.TryDequeue(out message)) {
    // Skips messages from connections since replaced or stopped.
    if (message.Generation != liveGeneration) continue;
    if (message.Closed) { LiveFailed("실시간 연결을 다시 준비하고 있어요."); continue; }
    try {
     var reply = json.Deserialize<BoardReply>(message.Text);
     if (reply == null) throw new InvalidDataException();
     if (reply.type == "error" || !string.IsNullOrEmpty(reply.error)) {
      LiveFailed(reply.error ?? "실시간 연결을 다시 준비하고 있어요.");
      // A disabled or unauthorized account turns live off, not merely reconnects.
      if (reply.code == "USER_DISABLED" || reply.code == "UNAUTHORIZED") { liveSupported = false; Offline = false; }
      continue;
     }
     if (reply.type != "board" || !reply.ok || reply.today == null || reply.week == null || reply.total == null) throw new InvalidDataException();
     ApplyBoard(reply); LastLiveUtc = CurrentUtc; retrySeconds = 5;
     // The server's delay is clamped to 500–60000 ms and then to 1–61 s after the last publish.
     // Example: last publish at 10:00:00, now 10:00:30, and a request of 90000 ms gives 10:01:30,
     // cut to 10:01:01. Status changes only when no sync is running and the last sync succeeded.
     if(reply.publishAfterMilliseconds>0){var after=CurrentUtc.AddMilliseconds(Math.Max(500,Math.Min(60000,reply.publishAfterMilliseconds)));if(lastPublish!=DateTime.MinValue){if(after>lastPublish.AddSeconds(61))after=lastPublish.AddSeconds(61);if(after<lastPublish.AddSeconds(1))after=lastPublish.AddSeconds(1);}nextPublish=after;} if(!Busy&&LastCheckpointError==null){LastError=null;Offline=false;Status="친구들과 기록을 나누고 있어요.";} changed = true;
    } catch (Exception) { LiveFailed("실시간 응답을 읽지 못했어요. 다시 연결할게요."); }
   }
   if (changed) Notify();
  }
  async Task PublishLive() {
   var connection = liveConnection; var cancellation = liveCancellation;
   if (connection == null || cancellation == null) return;
   // Pushed 60 s ahead before sending so a failed send does not retry on every tick.
   nextPublish = CurrentUtc.AddSeconds(60);
   try {
    Save(); var message = json.Serialize(new { type="publish", days = State.Pending() });
    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token)) {
     timeout.CancelAfter(5000);
     await connection.Send(message, timeout.Token);
     lastPublish = CurrentUtc; nextPublish = lastPublish.AddSeconds(60);
    }
   } catch (Exception) { if (liveConnection == connection && !disposed && !shuttingDown) LiveFailed("기록 공유를 잠시 쉬고 있어요. 다시 연결할게요."); }
  }
  /// <summary>
  /// The reconnect time uses the current delay before doubling it. The status is left alone during
  /// a sync so the sync's own message stands.
  /// </summary>
  void LiveFailed(string message) { StopLive(); nextConnect = CurrentUtc.AddSeconds(retrySeconds); retrySeconds = Math.Min(60, retrySeconds * 2); if (!Busy) { LastError = message; Offline = true; Status = message; Notify(); } }
  /// <summary>
  /// Bumps the generation first so queued messages are discarded, and clears the fields before
  /// cancelling and disposing.
  /// </summary>
  void StopLive() { liveGeneration++; var oldCancellation = liveCancellation; liveCancellation = null; var oldConnection = liveConnection; liveConnection = null; if (oldCancellation != null) { try { oldCancellation.Cancel(); } catch { } oldCancellation.Dispose(); } if (oldConnection != null) oldConnection.Dispose(); }
  /// <summary>
  /// Also requires at least one board message since the link opened.
  /// </summary>
  public bool LiveConnected => liveConnection != null && liveConnection.Connected && LastLiveUtc >= liveOpened;
  #endregion
  #region Application values
  public string AccountId => Board == null || string.IsNullOrEmpty(Board.accountId) ? State.Id : Board.accountId;
  /// <summary>
  /// Returns the 1-based position in today's rows, only while the board's day is the current day.
  /// </summary>
  public int? TodayRank {
   get { if(!State.Enrolled||Board==null||Board.day!=SyncSchedule.Day(CurrentUtc)||Board.today==null)return null;
    for(int i=0;i<Board.today.Length;i++)if(Board.today[i]!=null&&Board.today[i].id==AccountId)return i+1;return null; }
  }
  public string TodayRankText => TodayRank.HasValue ? TodayRank.Value.ToString(CultureInfo.InvariantCulture) + "위" : "—위";
  /// <summary>
  /// Example: local 500, device residual 300 and listed pixels 1000 give max(500, 300) + 700 =
  /// 1200. Local is returned when the board is stale for the period, the account is not listed, or
  /// there is no accountId.
  /// </summary>
  public long LivePixels(int period = 0) { // 0 today,1 week,2 all
   long local=period==0?State.Today(CurrentUtc):period==1?State.Week(CurrentUtc):State.Total;
   if(Board==null||(period==0&&Board.day!=SyncSchedule.Day(CurrentUtc))||(period==1&&Board.weekStart!=SyncSchedule.Monday(CurrentUtc)))return local;
   RankRow[] rows=period==0?Board.today:period==1?Board.week:Board.total; RankRow me=rows==null?null:rows.FirstOrDefault(row=>row.id==AccountId);if(me==null)return local;
   long residual=period==0?Board.deviceToday:period==1?Board.deviceWeek:Board.deviceTotal;if(string.IsNullOrEmpty(Board.accountId))return local;
   return Math.Max(local,residual)+Math.Max(0,me.pixels-residual);
  }
  public string Status = "내 컴퓨터에 차곡차곡 기록 중";
  void ApplyBoard(BoardReply reply) {
   // Ignores a reply whose serverTime is older than the current board's; if either time fails to
   // parse, the reply is applied.
   DateTime oldServer,newServer; if(Board!=null&&DateTime.TryParse(Board.serverTime,out oldServer)&&DateTime.TryParse(reply.serverTime,out newServer)&&newServer.ToUniversalTime()<oldServer.ToUniversalTime()) return;
   Board = reply; if(!renamePending&&!string.IsNullOrEmpty(reply.nickname)) State.Nickname=reply.nickname;
  }
  public bool Busy { get; private set; }
  public DateTime LastSuccessUtc { get; private set; }
  public DateTime LastLiveUtc { get; private set; }
  public string LastError { get; private set; }
  public string LastCheckpointError { get; private set; }
  public bool Offline { get; private set; }
  public event Action Changed;
  #endregion
  #region Startup, shutdown, and disposal
  /// <summary>
  /// Repeated calls share one shutdown task.
  /// </summary>
  public Task ShutdownAsync() { if (shutdownTask == null) shutdownTask = ShutdownCore(); return shutdownTask; }
  /// <summary>
  /// Waits up to 1 s for an in-flight sync, then cancels it and waits 300 ms more. If a sync is
  /// still busy, it gives up; otherwise it runs one forced sync, cancelled after 6 s. State is
  /// saved before and after.
  /// </summary>
  async Task ShutdownCore() {
   shuttingDown = true; StopLive();
   try { Save(); } catch { }
   if (disposed || !State.Enrolled) return;
   try {
    try {
     if (checkpointTask != null && !checkpointTask.IsCompleted) {
      await Task.WhenAny(checkpointTask, Task.Delay(1000));
      if (!checkpointTask.IsCompleted && requestCancellation != null) requestCancellation.Cancel();
      await Task.WhenAny(checkpointTask, Task.Delay(300));
     }
     if (Busy) return;
     using (var cancellation = new CancellationTokenSource()) { cancellation.CancelAfter(6000); var operation = StartSync(true, null, true, cancellation.Token); if (await Task.WhenAny(operation, Task.Delay(6200)) != operation) cancellation.Cancel(); }
    } catch { }
   } finally { try { Save(); } catch { } }
  }
  public bool IsAutoStartEnabled() { using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")) return key != null && key.GetValue("MouseMileage") != null; }
  /// <summary>
  /// The path is quoted so spaces survive, and removing a missing value does not throw.
  /// </summary>
  public void SetAutoStart(string exePath, bool enabled) { using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")) { if (enabled) key.SetValue("MouseMileage", "\"" + exePath + "\""); else key.DeleteValue("MouseMileage", false); } }
  /// <summary>
  /// Cancels any running request; the disposed flag also stops later notifications and syncs.
  /// </summary>
  public void Dispose() { if (disposed) return; disposed = true; StopLive(); if (requestCancellation != null) requestCancellation.Cancel(); http.Dispose(); }
  #endregion
 }
}
