using System.Text.RegularExpressions;

namespace TorraVan.Client.Core.Utilities;

public static class ValidationRules
{
    private static readonly Regex FourPartVersion = new(@"^[0-9]{1,9}\.[0-9]{1,9}\.[0-9]{1,9}\.[0-9]{1,9}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// True for a four-part numeric version such as 0.2.0.1.
    /// </summary>
    public static bool IsValidVersion(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && FourPartVersion.IsMatch(value!.Trim());
    }
}
