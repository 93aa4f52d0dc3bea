/*
 * Loads and reloads the main window's workspace and launches or removes installed games. It works
 * on shared controller state: the form, which may be null, the API client, and the local library
 * index keyed by game id. Startup reconciles the index from the server before games load and
 * pushes it back afterwards. Failures are reported as status text, plus message boxes for launch
 * and remove.
 */
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.WinForms.Forms;

namespace TorraVan.Client.WinForms.Presentation;

public sealed partial class ClientController
{
    private async Task InitializeWorkspaceAsync()
    {
        try
        {
            if (_mainForm is not null)
            {
                // ConfigureAwait(true) resumes on the WinForms UI thread, so the form can be
                // updated directly after each await.
                var categories = await _apiClient.GetCategoriesAsync().ConfigureAwait(true);
                _mainForm.SetCategories(categories);
            }

            await RefreshFollowedDevelopersAsync().ConfigureAwait(true);
            await ReconcileLibraryIndexFromServerAsync().ConfigureAwait(true);
            await LoadGamesAsync(_mainForm?.SelectedGame?.Id, _mainForm?.SelectedGameIndex).ConfigureAwait(true);
            await SyncLibraryIndexToServerAsync().ConfigureAwait(true);
            await ConsumePendingClientRealtimeEventsAsync().ConfigureAwait(true);
            await ConsumePendingCloudSaveTasksAsync().ConfigureAwait(true);
            // The returned task is discarded, so exceptions from the update check never reach the
            // catch blocks below.
            _ = CheckPlatformUpdateAsync("startup");
        }
        catch (ApiException ex)
        {
            _mainForm?.SetStatus(ApiClient.ExtractErrorMessage(ex));
        }
        catch (Exception ex)
        {
            _mainForm?.SetStatus(ex.Message);
        }
    }

    private async Task ReloadCategoriesAndGamesAsync()
    {
        try
        {
            // The selection is read before the categories are refetched, so LoadGamesAsync
            // receives the selection as it was before the reload.
            var selectedGameId = _mainForm?.SelectedGame?.Id;
            var selectedGameIndex = _mainForm?.SelectedGameIndex;
            if (_mainForm is not null)
            {
                var categories = await _apiClient.GetCategoriesAsync().ConfigureAwait(true);
                _mainForm.SetCategories(categories);
            }

            await LoadGamesAsync(selectedGameId, selectedGameIndex).ConfigureAwait(true);
        }
        catch (ApiException ex)
        {
            _mainForm?.SetStatus(ApiClient.ExtractErrorMessage(ex));
        }
        catch (Exception ex)
        {
            _mainForm?.SetStatus(ex.Message);
        }
    }

    /// <summary>
    /// Exceptions must not escape, so every failure after the index lookup is shown as
    /// status text and as a message box.
    /// </summary>
    private async Task LaunchInstalledGameAsync(GameSummary game)
    {
        // This lookup sits outside the try block, so a missing record only sets status text and
        // shows no message box.
        if (!_libraryIndex.TryGetValue(game.Id, out var installed))
        {
            _mainForm?.SetStatus("未找到已安装的游戏记录。");
            return;
        }

        try
        {
            // When cloud-save preparation returns false, the launch stops here with no further
            // message.
            if (!PrepareCloudSaveBeforeLaunch(installed))
            {
                return;
            }

            // The game is started by the background service rather than by this process. A failed
            // response is thrown so that it reaches the same catch block as other errors.
            var response = await _autoUpdateBackgroundServiceClient.TrackGamePlaySessionAsync(
                new TrackGamePlaySessionRequest { Record = installed }).ConfigureAwait(true);
            if (!response.Success)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Message)
                    ? "后台服务未能启动游戏。"
                    : response.Message);
            }

            _mainForm?.SetStatus($"已启动 {installed.Title}");
        }
        catch (Exception ex)
        {
            _mainForm?.SetStatus(ex.Message);
            MessageBox.Show(ex.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task RemoveGameAsync(GameSummary game, Action returnFocus)
    {
        if (!_libraryIndex.TryGetValue(game.Id, out var installed))
        {
            MessageBox.Show("当前游戏尚未安装。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Saves are offered for deletion only when a save path is set and data exists there;
        // otherwise a plain yes/no prompt is shown.
        var hasSaveData = !string.IsNullOrWhiteSpace(installed.SavePath) && HasExistingSaveData(installed);
        var keepSaves = false;
        if (hasSaveData)
        {
            var result = MessageBox.Show(
                $"是否随游戏移除删除 {game.Title} 的存档？\n\n是：移除游戏并保留存档\n否：移除游戏并删除存档\n取消：放弃本次操作",
                "zenrobex",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);
            // Yes keeps the saves and No deletes them. Cancel throws OperationCanceledException,
            // which leaves this method before the try block and so skips returnFocus.
            keepSaves = result switch
            {
                DialogResult.Yes => true,
                DialogResult.No => false,
                _ => throw new OperationCanceledException(),
            };
        }
        else if (MessageBox.Show($"确定移除 {game.Title} 吗？", "zenrobex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            try
            {
                try
                {
                    // A failure to remove the shortcut is logged as a warning and does not stop
                    // the game removal.
                    _gameDesktopShortcutService.RemoveGameShortcut(installed);
                }
                catch (Exception ex)
                {
                    _logService.Warning(
                        "shortcut.remove_failed",
                        "移除游戏桌面快捷方式失败。",
                        new Dictionary<string, object?>
                        {
                            ["game_id"] = installed.GameId,
                            ["title"] = installed.Title,
                            ["message"] = ex.Message,
                        });
                }

                // The files are removed first, then the index entry, then the index is synced to
                // the server. If the removal throws, the index keeps the entry and the error is
                // shown.
                _gameInstallationService.RemoveInstalledGame(_settings.GameLibraryPath, installed, keepSaves);
                _libraryIndex.Remove(game.Id);
                await SyncLibraryIndexToServerAsync().ConfigureAwait(true);
                _mainForm?.SetStatus(keepSaves ? $"已移除 {game.Title}，并保留存档" : $"已移除 {game.Title}");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // returnFocus runs after both success and error, but only once the user has confirmed
            // the removal.
            returnFocus();
        }
    }
}
