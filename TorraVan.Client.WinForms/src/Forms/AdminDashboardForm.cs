/*
 * Shows an admin dashboard with a summary line of server-wide counts and one list that switches
 * between upload tasks and client log batches, with a detail pane for the selected row.
 * RefreshDataAsync loads the summary, the tasks and the logs into fields, then RenderList rebuilds
 * the list box from whichever cache _mode selects. Selecting a row fires RenderDetail, which uses
 * the row's position to index the same cache, so list items and cached records must stay in the
 * same order. The delete-old-logs and publish-client actions both finish by calling
 * RefreshDataAsync again.
 */
using System.Text;
using System.Text.Json;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Platform;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.Transfers;
using TorraVan.Client.WinForms.Dialogs;
using TorraVan.Client.WinForms.Helpers;
using TorraVan.Client.WinForms.Tasks;

namespace TorraVan.Client.WinForms.Forms;

internal sealed class AdminDashboardForm : Form
{
    /// <summary>
    /// Selects which cached list RenderList and RenderDetail read. Switching mode only re-renders
    /// and does not call the server.
    /// </summary>
    private enum DashboardMode
    {
        UploadTasks,
        ClientLogs
    }

    private readonly ApiClient _apiClient;
    private readonly UserProfile _currentUser;
    private readonly UploadPackageInspector _uploadPackageInspector;
    private readonly PlatformClientPackageBuilder _platformClientPackageBuilder;
    private readonly TaskProgressManager _taskProgressManager;
    private readonly ListBox _listBox;
    private readonly TextBox _detailBox;
    private readonly Label _summaryLabel;

    private StatsSummary? _summary;
    private DashboardMode _mode = DashboardMode.UploadTasks;
    /// <summary>
    /// Both caches start empty, so rendering before the first refresh shows an empty list instead
    /// of failing.
    /// </summary>
    private List<ClientLogBatchRecord> _logs = [];
    private List<UploadTaskRecord> _tasks = [];

    public AdminDashboardForm(
        ApiClient apiClient,
        UserProfile currentUser,
        UploadPackageInspector uploadPackageInspector,
        PlatformClientPackageBuilder platformClientPackageBuilder,
        TaskProgressManager taskProgressManager)
    {
        _apiClient = apiClient;
        _currentUser = currentUser;
        _uploadPackageInspector = uploadPackageInspector;
        _platformClientPackageBuilder = platformClientPackageBuilder;
        _taskProgressManager = taskProgressManager;

        Text = "统计与日志";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1040, 680);
        MinimumSize = new Size(1040, 680);
        KeyPreview = true;

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(12, 12, 12, 0)
        };
        // Each lambda runs only on click, so it is safe that later fields are still unassigned at
        // this point.
        buttonPanel.Controls.Add(MakeButton("刷新统计与日志", async () => await RefreshDataAsync()));
        buttonPanel.Controls.Add(MakeButton("查看上传任务", async () =>
        {
            _mode = DashboardMode.UploadTasks;
            RenderList();
            await Task.CompletedTask;
        }));
        buttonPanel.Controls.Add(MakeButton("查看客户端日志", async () =>
        {
            _mode = DashboardMode.ClientLogs;
            RenderList();
            await Task.CompletedTask;
        }));
        buttonPanel.Controls.Add(MakeButton("删除 30 天前日志", async () => await DeleteOldLogsAsync()));
        // Only an exact, case-sensitive role of "super_admin" gets the publish button; every other
        // role, including admin, gets the other four buttons.
        if (_currentUser.Role == "super_admin")
        {
            buttonPanel.Controls.Add(MakeButton("发布平台客户端", async () => await PublishPlatformClientAsync()));
        }

        _summaryLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(12)
        };

        _listBox = new ListBox
        {
            Dock = DockStyle.Fill,
            AccessibleName = "统计与日志列表",
            IntegralHeight = false
        };
        _detailBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            AccessibleName = "统计与日志详情"
        };

        var bodyLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4
        };
        // Rows 0 and 1 size to the buttons and the summary label, row 2 gives the list all
        // remaining height, and row 3 fixes the detail box at 180 pixels.
        bodyLayout.RowStyles.Add(new RowStyle());
        bodyLayout.RowStyles.Add(new RowStyle());
        bodyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        bodyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 180));
        bodyLayout.Controls.Add(buttonPanel, 0, 0);
        bodyLayout.Controls.Add(_summaryLabel, 0, 1);
        bodyLayout.Controls.Add(_listBox, 0, 2);
        bodyLayout.Controls.Add(_detailBox, 0, 3);

        Controls.Add(bodyLayout);

        // This is the only path that fills the detail box from a selection, including selections
        // that RenderList sets in code.
        _listBox.SelectedIndexChanged += (_, _) => RenderDetail();
        // KeyPreview lets the form see F5 and Escape before the focused control. Setting Handled
        // stops the list box from also handling F5.
        KeyDown += async (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == Keys.F5)
            {
                eventArgs.Handled = true;
                await RefreshDataAsync();
            }
            else if (eventArgs.KeyCode == Keys.Escape)
            {
                Close();
            }
        };
        // Loading waits until the form is shown, so the window appears first and errors are shown
        // over a visible form.
        Shown += async (_, _) =>
        {
            await RefreshDataAsync();
            _listBox.Focus();
        };
    }

    /// <summary>
    /// The three calls run one after another. If a later call throws, the fields already assigned
    /// keep their new values, but the label and list are not re-rendered until a refresh succeeds.
    /// </summary>
    private async Task RefreshDataAsync()
    {
        try
        {
            _summary = await _apiClient.AdminStatsSummaryAsync();

            _tasks = await _apiClient.ListUploadTasksAsync();

            _logs = await _apiClient.AdminListClientLogBatchesAsync(200);

            // Counts are always non-empty strings, so all five fields appear in the summary.
            _summaryLabel.Text = JoinFields(
                ("用户总数", _summary.TotalUsers.ToString()),
                ("游戏总数", _summary.TotalGames.ToString()),
                ("待审上传申请", _summary.PendingUploadPermissionRequests.ToString()),
                ("待审投稿", _summary.PendingSubmissions.ToString()),
                ("客户端日志总数", _summary.TotalClientLogBatches.ToString()));

            RenderList();
        }
        catch (Exception error)
        {
            AdminListFormBase<object>.ShowApiError(error);
        }
    }

    /// <summary>
    /// Items.Clear drops the selection, so the old index is saved first. It is restored when still
    /// in range, otherwise row 0 is used. For example, index 7 with 5 new rows selects row 0. The
    /// same index carries over when the mode switches between the two lists.
    /// </summary>
    private void RenderList()
    {
        var selectedIndex = _listBox.SelectedIndex;
        _listBox.BeginUpdate();
        _listBox.Items.Clear();

        if (_mode == DashboardMode.UploadTasks)
        {
            foreach (var task in _tasks)
            {
                // Blank values such as an empty StatusDetail are left out of the line by
                // JoinFields.
                _listBox.Items.Add(JoinFields(
                    ("任务ID", task.Id.ToString()),
                    ("类型", UiText.FriendlyUploadTaskType(task.TaskType)),
                    ("状态", UiText.FriendlyUploadTaskStatus(task.Status)),
                    ("用户ID", task.OwnerUserId.ToString()),
                    ("文件名", task.PackageOriginalName),
                    ("状态详情", task.StatusDetail)));
            }
        }
        else
        {
            foreach (var log in _logs)
            {
                _listBox.Items.Add(JoinFields(
                    ("日志ID", log.Id.ToString()),
                    ("时间", UiText.FormatDateTime(log.CreatedAt)),
                    ("启动状态", log.StartupStatus),
                    ("用户", log.UsernameSnapshot),
                    ("版本", log.ClientVersion),
                    ("错误数", log.ErrorCount.ToString())));
            }
        }

        _listBox.EndUpdate();
        // Setting SelectedIndex raises SelectedIndexChanged, which fills the detail pane. An empty
        // list has no selection to trigger that, so the pane is cleared directly.
        if (_listBox.Items.Count > 0)
        {
            _listBox.SelectedIndex = selectedIndex >= 0 && selectedIndex < _listBox.Items.Count
                ? selectedIndex
                : 0;
        }
        else
        {
            _detailBox.Clear();
        }
    }

    /// <summary>
    /// The range checks guard against a selection index that does not match the current cache, for
    /// example while the caches and the list box are out of step.
    /// </summary>
    private void RenderDetail()
    {
        if (_listBox.SelectedIndex < 0)
        {
            _detailBox.Clear();
            return;
        }

        if (_mode == DashboardMode.UploadTasks)
        {
            if (_listBox.SelectedIndex >= _tasks.Count)
            {
                _detailBox.Clear();
                return;
            }

            _detailBox.Text = BuildTaskDetail(_tasks[_listBox.SelectedIndex]);
            return;
        }

        if (_listBox.SelectedIndex >= _logs.Count)
        {
            _detailBox.Clear();
            return;
        }

        _detailBox.Text = BuildLogDetail(_logs[_listBox.SelectedIndex]);
    }

    /// <summary>
    /// The request sends no date. The 30-day cut-off is only stated in the confirmation text, so
    /// the server call is what decides which logs are removed.
    /// </summary>
    private async Task DeleteOldLogsAsync()
    {
        if (MessageBox.Show(
                "确定要删除 30 天前的客户端日志吗？",
                "zenrobex",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            await _apiClient.AdminDeleteOldClientLogsAsync();
            await RefreshDataAsync();
        }
        catch (Exception error)
        {
            AdminListFormBase<object>.ShowApiError(error);
        }
    }

    /// <summary>
    /// The dialog gathers a version, package path and optional installer path. It starts in the
    /// application's own root folder and is given no installer builder.
    /// </summary>
    private async Task PublishPlatformClientAsync()
    {
        using var dialog = new PlatformClientReleaseDialog(
            _uploadPackageInspector,
            _platformClientPackageBuilder,
            installerPackageBuilder: null,
            defaultSourceDirectory: RuntimeInfo.ApplicationRoot);

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Validation runs after the dialog closes with OK. A non-blank message cancels the publish
        // and does not reopen the dialog.
        var validationMessage = dialog.ValidatePayload();
        if (!string.IsNullOrWhiteSpace(validationMessage))
        {
            MessageBox.Show(validationMessage, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The controller's token cancels the upload, and the progress session's cancel button asks
        // ConfirmCancel before using it. Both are disposed when this method returns, whatever the
        // outcome.
        using var executionController = new TaskExecutionController();
        using var progressSession = _taskProgressManager.CreateSession(this, new TaskProgressOptions
        {
            Title = "发布平台客户端",
            InitialMessage = "正在上传平台客户端更新包",
            InitialStatus = "正在上传平台客户端更新包",
            Kind = TaskProgressKind.Upload,
            ResourceKey = "admin:publish-platform-client",
            ExecutionController = executionController,
            ConfirmCancel = () => MessageBox.Show(
                "确定取消当前平台客户端发布任务吗？",
                "zenrobex",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes
        });
        try
        {
            await _apiClient.AdminCreatePlatformClientReleaseAsync(
                dialog.VersionText,
                dialog.PackagePath,
                dialog.InstallerPath,
                (percent, detail) =>
                {
                    BeginInvoke(new Action(() =>
                    {
                        // At 99 percent or more the local upload is treated as done, and the bar
                        // switches to an indeterminate pulse while the server confirms. A blank
                        // detail uses the default waiting text.
                        if (percent >= 99)
                        {
                            var pulseStatus = string.IsNullOrWhiteSpace(detail)
                                ? "本地上传已完成，正在等待服务器确认发布结果…"
                                : detail!;
                            progressSession.StartPulse("正在确认平台客户端发布结果", pulseStatus, pulseStatus);
                            return;
                        }

                        var title = "正在上传平台客户端更新包";
                        // For example, percent 42 with a blank detail gives "正在上传平台客户端更新包 42%". A
                        // detail is added after the percent when present.
                        var message = string.IsNullOrWhiteSpace(detail)
                            ? $"正在上传平台客户端更新包 {percent}%"
                            : $"正在上传平台客户端更新包 {percent}% {detail}";
                        progressSession.Update(title, percent, detail, message);
                    }));
                    return Task.CompletedTask;
                },
                executionController,
                executionController.CancellationToken);
            // The list is refreshed before the session is marked complete, so the success message
            // appears over current data.
            await RefreshDataAsync();
            progressSession.Complete("平台客户端更新包已发布。", "平台客户端更新包已发布。");
            MessageBox.Show("平台客户端更新包已发布。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException)
        {
            progressSession.Complete("发布已取消。");
        }
        catch (Exception error)
        {
            progressSession.Fail($"发布失败：{error.Message}");
            AdminListFormBase<object>.ShowApiError(error);
        }
    }

    private static string BuildTaskDetail(UploadTaskRecord task)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"任务ID：{task.Id}");
        builder.AppendLine($"类型：{UiText.FriendlyUploadTaskType(task.TaskType)}");
        builder.AppendLine($"状态：{UiText.FriendlyUploadTaskStatus(task.Status)}");
        builder.AppendLine($"用户ID：{task.OwnerUserId}");
        builder.AppendLine($"文件名：{task.PackageOriginalName}");
        // Bytes are divided by 1024 twice and shown with two decimals. For example, 5,242,880
        // bytes shows as 5.00.
        builder.AppendLine($"大小MB：{(task.PackageSizeBytes / 1024d / 1024d):F2}");
        builder.AppendLine($"状态详情：{task.StatusDetail}");
        builder.AppendLine($"错误信息：{task.ErrorMessage}");
        builder.AppendLine($"创建时间：{UiText.FormatDateTime(task.CreatedAt)}");
        builder.AppendLine($"更新时间：{UiText.FormatDateTime(task.UpdatedAt)}");
        if (task.Result is not null)
        {
            builder.AppendLine();
            builder.AppendLine("结果：");
            // The result is written as indented JSON, so nested fields stay readable in the
            // multi-line box.
            builder.AppendLine(task.Result.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        // TrimEnd removes the newline that the last AppendLine adds.
        return builder.ToString().TrimEnd();
    }

    private static string BuildLogDetail(ClientLogBatchRecord log)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"日志包ID：{log.Id}");
        builder.AppendLine($"会话ID：{log.SessionId}");
        builder.AppendLine($"时间：{UiText.FormatDateTime(log.CreatedAt)}");
        builder.AppendLine($"启动状态：{log.StartupStatus}");
        builder.AppendLine($"用户：{log.UsernameSnapshot}");
        builder.AppendLine($"用户ID：{log.UserId}");
        builder.AppendLine($"IP：{log.SourceIp}");
        builder.AppendLine($"版本：{log.ClientVersion}");
        builder.AppendLine($"条目数：{log.EntryCount}");
        builder.AppendLine($"警告数：{log.WarningCount}");
        builder.AppendLine($"错误数：{log.ErrorCount}");
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// The click handler awaits the action, so an exception the action does not catch escapes from
    /// the event handler. The three dashboard actions catch their own errors, but the mode-switch
    /// lambdas do not need to. The accessible name repeats the caption for screen readers.
    /// </summary>
    private static Button MakeButton(string text, Func<Task> onClick)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            AccessibleName = text
        };
        button.Click += async (_, _) => await onClick();
        return button;
    }

    /// <summary>
    /// Pairs with a null, empty or whitespace value are dropped, and the rest are joined with a
    /// full-width semicolon. For example, ("A","1"), ("B",""), ("C","2") gives "A：1；C：2".
    /// </summary>
    private static string JoinFields(params (string Label, string Value)[] fields)
    {
        return string.Join("；", fields
            .Where(item => !string.IsNullOrWhiteSpace(item.Value))
            .Select(item => $"{item.Label}：{item.Value}"));
    }
}
