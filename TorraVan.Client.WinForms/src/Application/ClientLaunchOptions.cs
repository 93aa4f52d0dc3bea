/*
 * Startup options, set only at construction, exposed through
 * ClientApplicationContext.LaunchOptions.
 */
namespace TorraVan.Client.WinForms.Application;

public sealed class ClientLaunchOptions
{
    public bool StartHiddenToTray { get; init; }

    public int? LaunchGameId { get; init; }

    public int? OpenGameDetailId { get; init; }

    public bool SuppressUserInterface { get; init; }
}
