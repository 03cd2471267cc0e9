/*
 * Test doubles and helpers for the suite. FakeServer answers each HTTP request through a function
 * of its path and parsed JSON body, and records every request; its Board helper builds the
 * leaderboard payload the window tests save to disk. PlainProtection reverses bytes in place of
 * secret protection, FakeLive is an in-memory live connection that tests feed through Push, and
 * Temp makes a fresh folder per call. The assembly attribute turns off parallel test runs, so
 * tests across collections run one after another.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using MouseMileage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MouseWalk.Tests
{
    /// <summary>Answers each request through a function of its path and body, and keeps what was sent.</summary>
    sealed class FakeServer : HttpMessageHandler
    {
        /// <summary>
        /// Each entry pairs the request's absolute path with its raw body text, or null when it had
        /// no content, in the order the requests arrived.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Requests = new List<KeyValuePair<string, string>>();
        readonly Func<string, Dictionary<string, object>, HttpResponseMessage> answer;
        public FakeServer(Func<string, Dictionary<string, object>, HttpResponseMessage> answer) { this.answer = answer; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // The body is read as text first so the raw string can be recorded; a request with no
            // content gives the answer function a null dictionary instead of a parse.
            string body = request.Content == null ? null : await request.Content.ReadAsStringAsync();
            Requests.Add(new KeyValuePair<string, string>(request.RequestUri.AbsolutePath, body));
            // AbsolutePath leaves out any query string, so answer functions route on the path
            // alone.
            return answer(request.RequestUri.AbsolutePath, body == null ? null : Json.Deserialize<Dictionary<string, object>>(body));
        }

        /// <summary>
        /// A single serializer parses request bodies and writes replies; the window tests also use
        /// it to write the saved leaderboard file.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static HttpResponseMessage Reply(object value, HttpStatusCode status = HttpStatusCode.OK)
        {
            // Serializes the value to UTF-8 JSON; the status defaults to 200.
            return new HttpResponseMessage(status) { Content = new StringContent(Json.Serialize(value), Encoding.UTF8, "application/json") };
        }

        /// <summary>A board on which the caller's account walked the pixels it sent for today.</summary>
        public static object Board(string id, DateTime utc, long pixels, object myTeam = null, object[] teams = null)
        {
            // The same two rows serve today, week and total, with the other account always 500
            // ahead, so the caller ranks second: pixels 1234 gives rows of 1734 and 1234.
            var rows = new[] { new { id = "other", nickname = "다람쥐", pixels = pixels + 500, members = 0 }, new { id = id, nickname = "토끼", pixels = pixels, members = 0 } };
            // Day and weekStart come from SyncSchedule for the given time, so the board belongs to
            // that day; teamToday holds one team of 2 members, and a null myTeam means the account
            // has no team.
            return new
            {
                ok = true, type = "board", accountId = id, nickname = "토끼", day = SyncSchedule.Day(utc), weekStart = SyncSchedule.Monday(utc),
                serverTime = utc.ToString("o"), today = rows, week = rows, total = rows,
                teamToday = new[] { new { id = "t1", nickname = "산책단", pixels = 900L, members = 2 } }, teamWeek = new object[0], teamTotal = new object[0],
                teams = teams ?? new object[0], myTeam = myTeam, deviceToday = pixels, deviceWeek = pixels, deviceTotal = pixels,
                checkpointSeconds = 600, intervalSeconds = 60, publishAfterMilliseconds = 1000
            };
        }
    }

    /// <summary>
    /// Protect reverses a clone, leaving the input untouched; reversing twice restores the bytes,
    /// so Unprotect can reuse Protect.
    /// </summary>
    sealed class PlainProtection : ISecretProtection
    {
        public byte[] Protect(byte[] data) { var copy = (byte[])data.Clone(); Array.Reverse(copy); return copy; }
        public byte[] Unprotect(byte[] data) { return Protect(data); }
    }

    /// <summary>
    /// Receive blocks on a worker thread until a test calls Push, or throws
    /// OperationCanceledException once the token is cancelled; Connect ignores its uri and token.
    /// </summary>
    sealed class FakeLive : ILiveConnection
    {
        public readonly BlockingCollection<string> Sent = new BlockingCollection<string>();
        readonly BlockingCollection<string> incoming = new BlockingCollection<string>();
        public bool Connected { get; private set; }
        public Task Connect(Uri uri, string token, CancellationToken cancellation) { Connected = true; return Task.FromResult(0); }
        public Task Send(string text, CancellationToken cancellation) { Sent.Add(text); return Task.FromResult(0); }
        public Task<string> Receive(CancellationToken cancellation) { return Task.Run(() => incoming.Take(cancellation)); }
        public void Push(string text) { incoming.Add(text); }
        public void Dispose() { Connected = false; }
    }

    static class Temp
    {
        public static string Folder()
        {
            // The GUID in "N" format has no hyphens, so each call yields a new, empty folder under
            // a shared parent, which CreateDirectory also creates.
            string path = Path.Combine(Path.GetTempPath(), "mousewalk-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
