// The ranking server stand-in's state: devices (id, token, legacy total, day totals), the accounts
// they belong to (linking moves a device into another account), and teams, which count only what
// their members walked after joining. Days are Korea's (UTC+9), like the client's SyncSchedule.
using System.Text.Json.Nodes;

sealed class Device
{
    public string Id, Token, Account;
    public long Legacy;
    public Dictionary<string, long> Days = new();
}

sealed class Team
{
    public string Id, Name, Leader;
    public List<string> Members = new();
    public Dictionary<string, Dictionary<string, long>> Baselines = new();
}

sealed class Ranking
{
    readonly object gate = new();
    readonly Dictionary<string, Device> devices = new();
    readonly Dictionary<string, string> nicknames = new();
    readonly Dictionary<string, Team> teams = new();
    readonly Dictionary<string, string> codes = new();

    static DateTime Korea => DateTime.UtcNow.AddHours(9);
    static string Today => Korea.ToString("yyyy-MM-dd");
    static string Monday => Korea.Date.AddDays(-(((int)Korea.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd");

    public bool Authorized(string id, string token)
    {
        lock (gate) return id != null && devices.TryGetValue(id, out var device) && device.Token == token;
    }

    static (int, JsonObject) Refuse(int status, string error) => (status, new JsonObject { ["ok"] = false, ["error"] = error });

    public (int, JsonObject) Sync(string token, JsonObject body)
    {
        lock (gate)
        {
            string id = (string)body["id"], nickname = (string)body["nickname"];
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(token)) return Refuse(400, "요청을 읽지 못했어요.");
            if (!devices.TryGetValue(id, out var device))
            {
                // The first sync of an id registers its token and opens an account of its own.
                device = devices[id] = new Device { Id = id, Token = token, Account = id };
                nicknames[id] = nickname;
            }
            else if (device.Token != token) return Refuse(401, "기기 인증에 실패했어요. 다시 참여해 주세요.");
            if ((bool?)body["rename"] == true && !string.IsNullOrEmpty(nickname)) nicknames[device.Account] = nickname;
            device.Legacy = Math.Max(0, (long?)body["first"] ?? 0);
            Store(device, body["days"] as JsonArray);
            if (body["action"] is JsonObject action)
            {
                string error = Act(device.Account, (string)action["kind"], (string)action["id"], (string)action["name"]);
                if (error != null) return Refuse(409, error);
            }
            return (200, Board(device));
        }
    }

    public JsonObject Publish(string id, JsonArray days)
    {
        lock (gate)
        {
            var device = devices[id];
            Store(device, days);
            return Board(device);
        }
    }

    public (int, JsonObject) Link(string token, JsonObject body)
    {
        lock (gate)
        {
            string id = (string)body["id"], kind = (string)body["kind"], code = (string)body["code"];
            if (id == null || !devices.TryGetValue(id, out var device) || device.Token != token) return Refuse(401, "기기 인증에 실패했어요. 다시 참여해 주세요.");
            if (kind == "create")
            {
                string created = Random.Shared.Next(0, 1000000).ToString("D6");
                codes[created] = device.Account;
                return (200, new JsonObject { ["ok"] = true, ["code"] = created });
            }
            if (kind != "join") return Refuse(400, "요청을 확인해 주세요.");
            if (code == null || !codes.Remove(code, out var account) || !nicknames.ContainsKey(account)) return Refuse(400, "연결 코드를 확인해 주세요.");
            device.Account = account;
            return (200, new JsonObject { ["ok"] = true });
        }
    }

    static void Store(Device device, JsonArray days)
    {
        if (days == null) return;
        foreach (var day in days.OfType<JsonObject>())
        {
            string key = (string)day["day"];
            long pixels = (long?)day["pixels"] ?? 0;
            if (key != null && pixels >= 0) device.Days[key] = pixels;
        }
    }

    Dictionary<string, long> AccountDays(string account)
    {
        var sum = new Dictionary<string, long>();
        foreach (var device in devices.Values.Where(d => d.Account == account))
            foreach (var day in device.Days) sum[day.Key] = sum.GetValueOrDefault(day.Key) + day.Value;
        return sum;
    }

    Team TeamOf(string account) => teams.Values.FirstOrDefault(t => t.Members.Contains(account));

    string Act(string account, string kind, string teamId, string name)
    {
        var mine = TeamOf(account);
        switch (kind)
        {
            case "create":
                if (mine != null) return "이미 팀에 참가하고 있어요.";
                if (string.IsNullOrWhiteSpace(teamId) || teams.ContainsKey(teamId) || string.IsNullOrWhiteSpace(name)) return "팀을 만들지 못했어요.";
                if (teams.Values.Any(t => t.Name == name)) return "같은 이름의 팀이 있어요.";
                teams[teamId] = mine = new Team { Id = teamId, Name = name, Leader = account };
                Enter(mine, account);
                return null;
            case "join":
                if (mine != null) return "다른 팀에 참가하려면 먼저 현재 팀에서 나가세요.";
                if (teamId == null || !teams.TryGetValue(teamId, out var team)) return "팀을 찾지 못했어요.";
                Enter(team, account);
                return null;
            case "leave":
                if (mine == null || mine.Id != teamId) return "참가한 팀이 아니에요.";
                mine.Members.Remove(account);
                mine.Baselines.Remove(account);
                // The leader passes to the earliest remaining member; the last one out deletes the team.
                if (mine.Members.Count == 0) teams.Remove(mine.Id);
                else if (mine.Leader == account) mine.Leader = mine.Members[0];
                return null;
            case "delete":
                if (mine == null || mine.Id != teamId || mine.Leader != account) return "방장만 팀을 삭제할 수 있어요.";
                teams.Remove(mine.Id);
                return null;
        }
        return "팀 요청을 확인해 주세요.";
    }

    void Enter(Team team, string account)
    {
        team.Members.Add(account);
        team.Baselines[account] = AccountDays(account);
    }

    /// <summary>The days from first through last; day keys are "yyyy-MM-dd", so string order is date order.</summary>
    static IEnumerable<KeyValuePair<string, long>> Within(Dictionary<string, long> days, string first, string last) =>
        days.Where(d => string.CompareOrdinal(d.Key, first) >= 0 && string.CompareOrdinal(d.Key, last) <= 0);

    /// <summary>What the account walked on the days from first through last since it joined.</summary>
    long TeamPart(Team team, string account, string first, string last)
    {
        var baseline = team.Baselines[account];
        return Within(AccountDays(account), first, last)
            .Sum(d => Math.Max(0, d.Value - baseline.GetValueOrDefault(d.Key)));
    }

    JsonObject Board(Device device)
    {
        string today = Today, monday = Monday;
        var accounts = devices.Values.Select(d => d.Account).Distinct().ToList();
        long Period(string account, string first) => Within(AccountDays(account), first, today).Sum(d => d.Value);
        long Total(string account) => devices.Values.Where(d => d.Account == account).Sum(d => d.Legacy + d.Days.Values.Sum());
        JsonArray Rows(Func<string, long> pixels) => new(accounts.Select(a => (a, p: pixels(a))).OrderByDescending(r => r.p)
            .Select(r => (JsonNode)new JsonObject { ["id"] = r.a, ["nickname"] = nicknames.GetValueOrDefault(r.a), ["pixels"] = r.p, ["members"] = 0 }).ToArray());
        long TeamSum(Team t, string first) => t.Members.Sum(m => TeamPart(t, m, first, first == "" ? "9999" : today));
        JsonArray TeamRows(string first) => new(teams.Values.Select(t => (t, p: TeamSum(t, first))).OrderByDescending(r => r.p)
            .Select(r => (JsonNode)new JsonObject { ["id"] = r.t.Id, ["nickname"] = r.t.Name, ["pixels"] = r.p, ["members"] = r.t.Members.Count }).ToArray());
        JsonObject Info(Team t) => t == null ? null : new JsonObject
        {
            ["id"] = t.Id, ["name"] = t.Name, ["members"] = t.Members.Count, ["today"] = TeamSum(t, today), ["week"] = TeamSum(t, monday),
            ["total"] = TeamSum(t, ""), ["leaderId"] = t.Leader, ["leaderNickname"] = nicknames.GetValueOrDefault(t.Leader)
        };
        return new JsonObject
        {
            ["ok"] = true, ["accountId"] = device.Account, ["nickname"] = nicknames.GetValueOrDefault(device.Account),
            ["day"] = today, ["weekStart"] = monday, ["serverTime"] = DateTime.UtcNow.ToString("o"),
            ["today"] = Rows(a => Period(a, today)), ["week"] = Rows(a => Period(a, monday)), ["total"] = Rows(Total),
            ["teamToday"] = TeamRows(today), ["teamWeek"] = TeamRows(monday), ["teamTotal"] = TeamRows(""),
            ["teams"] = new JsonArray(teams.Values.Select(t => (JsonNode)Info(t)).ToArray()), ["myTeam"] = Info(TeamOf(device.Account)),
            ["deviceToday"] = device.Days.GetValueOrDefault(today),
            ["deviceWeek"] = Within(device.Days, monday, today).Sum(d => d.Value),
            ["deviceTotal"] = device.Legacy + device.Days.Values.Sum(),
            ["checkpointSeconds"] = 600, ["intervalSeconds"] = 60
        };
    }
}
