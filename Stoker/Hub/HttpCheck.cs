namespace Stoker.Hub;

/// <summary>A synthetic HTTP monitor the hub runs itself; the defaults are the checks table's.</summary>
public class HttpCheck
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public int IntervalSeconds { get; set; } = 30;
    public int TimeoutSeconds { get; set; } = 10;
    /// <summary>Null: any success status counts as up.</summary>
    public int? ExpectedStatus { get; set; }
    /// <summary>Text the response body must contain, when set.</summary>
    public string? Keyword { get; set; }
    /// <summary>For https: warn when the certificate has fewer days left than this.</summary>
    public int CertWarnDays { get; set; } = 14;
    /// <summary>Failures in a row before the check counts as down.</summary>
    public int FailureThreshold { get; set; } = 2;
}
