/*
 * Turns byte counts, dates and Unix seconds into short display text, with a dash for a missing or
 * invalid value. Size divides by 1024 once per unit, and When and Local convert Unix seconds to
 * local time.
 */
namespace Cinder.Core;

/// <summary>Formatting shared by the tree and the report.</summary>
public static class Fmt
{
    public static string Size(double bytes)
    {
        if (double.IsNaN(bytes) || bytes < 0) return "–";
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int u = 0;
        // For example, 1,310,720 bytes divides twice to 1.25 and prints as 1.25 MB. The loop stops
        // at TB, so larger values stay in TB.
        while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
        // Three significant figures, so 1.25 GB and 180 GB both read sensibly.
        return bytes.ToString(u == 0 || bytes >= 100 ? "0" : bytes >= 10 ? "0.0" : "0.00") + " " + units[u];
    }

    public static string Date(DateTime? when) => when is { } d ? d.ToString("d MMM yyyy") : "–";

    public static string Ago(DateTime? when)
    {
        if (when is not { } d) return "–";
        double days = (DateTime.Now - d).TotalDays;
        // For example, 400 days gives 13 months ago, because 400 / 30.44 is 13.1 and the cast
        // truncates it.
        return days < 1 ? "today"
             : days < 2 ? "yesterday"
             : days < 60 ? $"{(int)days} days ago"
             : days < 730 ? $"{(int)(days / 30.44)} months ago"
             : $"{(int)(days / 365.25)} years ago";
    }

    /// <summary>Unix seconds to local time.</summary>
    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;

    public static string When(long unix) => unix > 0 ? Local(unix).ToString("d MMM yyyy, HH:mm") : "–";

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static string Count(int n, string one, string many) => n == 1 ? $"1 {one}" : $"{n:N0} {many}";
}
