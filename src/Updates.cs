/*
 * Plain property holders for an update release and for an update job that refers to one, with no
 * logic.
 */
namespace MouseMileage {
public sealed class UpdateRelease {
    public string version { get; set; }
    public string url { get; set; }
    public string sha256 { get; set; }
    public long size { get; set; }
    public string notes { get; set; }
}
public sealed class UpdateJob {
    public string target { get; set; }
    public int pid { get; set; }
    public long started { get; set; }
    public UpdateRelease release { get; set; }
}
}
