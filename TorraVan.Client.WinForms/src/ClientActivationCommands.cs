namespace TorraVan.Client.WinForms;

/// <summary>
/// One-line commands sent over the activation pipe. A command is the same link the protocol
/// handler receives (torravan://launch-game/ID, torravan://game-detail/ID); the command-line
/// forms "--launch-game ID" and "--open-game-detail ID" are accepted too. Ids must be above 0.
/// </summary>
public static class ClientActivationCommands
{
    public const string Scheme = "torravan";
    private const string LaunchGameHost = "launch-game";
    private const string GameDetailHost = "game-detail";

    public static string BuildLaunchGameCommand(int gameId) => $"{Scheme}://{LaunchGameHost}/{gameId}";

    public static string BuildOpenGameDetailCommand(int gameId) => $"{Scheme}://{GameDetailHost}/{gameId}";

    public static bool TryParseLaunchGameCommand(string command, out int gameId)
        => TryParse(command, LaunchGameHost, "--launch-game", out gameId);

    public static bool TryParseOpenGameDetailCommand(string command, out int gameId)
        => TryParse(command, GameDetailHost, "--open-game-detail", out gameId);

    private static bool TryParse(string? command, string host, string switchName, out int gameId)
    {
        gameId = 0;
        var text = (command ?? string.Empty).Trim().Trim('"');
        if (text.StartsWith(switchName + " ", StringComparison.OrdinalIgnoreCase))
        {
            return int.TryParse(text.Substring(switchName.Length).Trim(), out gameId) && gameId > 0;
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        return segments.Length >= 1 && int.TryParse(segments[0].Trim(), out gameId) && gameId > 0;
    }
}
