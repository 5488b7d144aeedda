using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace MeldeTix.UI.Tracking;

/// <summary>
/// Takes what identifies a person or a network out of log text before it leaves the machine:
/// the home folder and user name, this computer's name, file-share hosts and IP addresses.
/// The rest of a path stays, because it is what locates a fault.
/// </summary>
public static partial class LogRedactor
{
    public static string? Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (home.Length > 1)
            text = text.Replace(home, "~", StringComparison.OrdinalIgnoreCase);

        text = ShareHost().Replace(text, m => m.Groups[1].Value + "[host]");
        text = IPv4().Replace(text, m => IPAddress.TryParse(m.Value, out _) ? "[ip]" : m.Value);
        text = IPv6Candidate().Replace(text, m =>
            IPAddress.TryParse(m.Value, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6 ? "[ip]" : m.Value);

        text = ReplaceWord(text, Environment.MachineName, "[host]");
        return ReplaceWord(text, Environment.UserName, "[user]");
    }

    public static List<string> RedactLines(IEnumerable<string> lines)
        => lines.Select(l => Redact(l) ?? string.Empty).ToList();

    // Short names ("a", "pc") would eat ordinary words, so only names of three letters or more.
    private static string ReplaceWord(string text, string word, string replacement)
        => string.IsNullOrEmpty(word) || word.Length < 3
            ? text
            : Regex.Replace(text, $@"(?<![\w-]){Regex.Escape(word)}(?![\w-])", replacement, RegexOptions.IgnoreCase);

    // \\server\share and smb://server/share
    [GeneratedRegex(@"(\\\\|\b(?:smb|afp|nfs)://)([^\\/\s]+)", RegexOptions.IgnoreCase)]
    private static partial Regex ShareHost();

    [GeneratedRegex(@"(?<![\w.])(?:\d{1,3}\.){3}\d{1,3}(?![\w.])")]
    private static partial Regex IPv4();

    [GeneratedRegex(@"(?<![\w:])[0-9A-Fa-f]{0,4}(?::[0-9A-Fa-f]{0,4}){2,7}(?![\w:])")]
    private static partial Regex IPv6Candidate();
}
