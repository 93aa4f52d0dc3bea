namespace TorraVan.Client.Core.Utilities;

/// <summary>
/// Four-part numeric versions such as 1.1.3.2. Missing parts count as 0, and anything after the
/// numeric prefix (e.g. "+commit" in a product version) is ignored.
/// </summary>
public static class VersionHelper
{
    public static Version Parse(string value)
    {
        return TryParse(value, out var version)
            ? version
            : throw new FormatException($"无效的版本号：{value}");
    }

    public static bool TryParse(string? value, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        var text = (value ?? string.Empty).Trim().TrimStart('v', 'V');
        var end = 0;
        while (end < text.Length && (text[end] is >= '0' and <= '9' or '.'))
        {
            end++;
        }

        var parts = text.Substring(0, end).TrimEnd('.').Split('.');
        if (parts.Length is < 1 or > 4)
        {
            return false;
        }

        var numbers = new int[4];
        for (var index = 0; index < parts.Length; index++)
        {
            if (!int.TryParse(parts[index], out numbers[index]))
            {
                return false;
            }
        }

        version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }

    /// <summary>
    /// Less than 0 when left is older than right. An unparsable version counts as 0.0.0.0.
    /// </summary>
    public static int Compare(string left, string right)
    {
        TryParse(left, out var leftVersion);
        TryParse(right, out var rightVersion);
        return leftVersion.CompareTo(rightVersion);
    }
}
