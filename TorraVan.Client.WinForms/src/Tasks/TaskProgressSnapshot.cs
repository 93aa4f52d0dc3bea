/*
 * Immutable record holding one task's id, kind, title, status text, and pause/cancel flags.
 */
namespace TorraVan.Client.WinForms.Tasks;

public sealed record TaskProgressSnapshot(
    int Id,
    TaskProgressKind Kind,
    string Title,
    string StatusText,
    bool IsPaused,
    bool CanPause,
    bool CanCancel);
