namespace MouseMileage {
/// <summary>
/// Property names are lowercase to match the ranking server's field names.
/// </summary>
public sealed class BoardReply {
    public bool ok { get; set; }
    public string error { get; set; }
    public string type { get; set; }
    public string code { get; set; }
    public string day { get; set; }
    public string weekStart { get; set; }
    public string serverTime { get; set; }
    public string accountId { get; set; }
    public string nickname { get; set; }
    public RankRow[] today { get; set; }
    public RankRow[] week { get; set; }
    public RankRow[] total { get; set; }
    public RankRow[] teamToday { get; set; }
    public RankRow[] teamWeek { get; set; }
    public RankRow[] teamTotal { get; set; }
    public TeamInfo[] teams { get; set; }
    public TeamInfo myTeam { get; set; }
    public long deviceToday { get; set; }
    public long deviceWeek { get; set; }
    public long deviceTotal { get; set; }
    public int checkpointSeconds { get; set; }
    public int intervalSeconds { get; set; }
    public int publishAfterMilliseconds { get; set; }
}
/// <summary>
/// In team boards id is the team id and nickname the team name.
/// </summary>
public sealed class RankRow {
    public string id { get; set; }
    public string nickname { get; set; }
    public long pixels { get; set; }
    public int members { get; set; }
}
public sealed class TeamInfo {
    public string id { get; set; }
    public string name { get; set; }
    public int members { get; set; }
    public long today { get; set; }
    public long week { get; set; }
    public long total { get; set; }
    public string leaderId { get; set; }
    public string leaderNickname { get; set; }
}
public sealed class TeamAction {
    public string kind { get; set; }
    public string id { get; set; }
    public string name { get; set; }
}
/// <summary>
/// One day's whole floored total as sent to the server, so a resend is harmless.
/// </summary>
public sealed class PendingDay {
    public string day { get; set; }
    public long pixels { get; set; }
}
}
