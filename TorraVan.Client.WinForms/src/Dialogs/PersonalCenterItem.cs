namespace TorraVan.Client.WinForms.Dialogs;

/// <summary>
/// One personal-center row: an information line, or an action whose Key goes to the action callback.
/// </summary>
public sealed record PersonalCenterItem(string Key, string Text, bool IsAction);
