/*
 * Holds the settings for sending alert mail through an SMTP relay, defaulting to port 25 without
 * SSL and with no credentials.
 */
namespace Stoker.Hub;

/// <summary>Alert e-mail through an SMTP relay.</summary>
public class SmtpOptions
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 25;
    public bool UseSsl { get; set; }
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string? Username { get; set; }
    public string? Password { get; set; }
}
