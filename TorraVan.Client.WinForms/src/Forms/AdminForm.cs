/*
 * Builds the admin hub window, a column of fixed-size buttons where each one opens a single
 * management dialog as a modal child of this form and disposes it once it closes. The services
 * given to the constructor are passed on to those dialogs. The catalog-changed callback goes only
 * to the game, category and submission dialogs. The package builder is created once here and
 * reused by every dashboard opened from this window. When shown, the first button takes focus, and
 * Escape closes the window.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.WinForms.Tasks;
using TorraVan.Client.WinForms;

namespace TorraVan.Client.WinForms.Forms;

public sealed class AdminForm : Form
{
    private readonly ApiClient _apiClient;
    private readonly UserProfile _currentUser;
    private readonly UploadPackageInspector _uploadPackageInspector;
    private readonly PlatformClientPackageBuilder _platformClientPackageBuilder;
    private readonly TaskProgressManager _taskProgressManager;
    private readonly Func<Task> _catalogChanged;
    private readonly FlowLayoutPanel _buttonPanel;

    public AdminForm(
        ApiClient apiClient,
        UserProfile currentUser,
        UploadPackageInspector uploadPackageInspector,
        TaskProgressManager taskProgressManager,
        Func<Task> catalogChanged)
    {
        _apiClient = apiClient;
        _currentUser = currentUser;
        _uploadPackageInspector = uploadPackageInspector;
        _taskProgressManager = taskProgressManager;
        _catalogChanged = catalogChanged;
        _platformClientPackageBuilder = new PlatformClientPackageBuilder();
        Text = "管理员中心";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 420);
        MinimumSize = new Size(420, 420);
        // KeyPreview lets the form-level KeyDown handler see Escape even while one of the menu
        // buttons has focus.
        KeyPreview = true;

        var hint = new Label
        {
            Text = "请选择要打开的管理窗口",
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(20, 20, 20, 0)
        };

        _buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(20)
        };

        // ShowDialog blocks until the child closes, so the using declaration disposes it right
        // after. The awaited completed task only gives the lambda the Func<Task> shape and never
        // actually yields.
        _buttonPanel.Controls.Add(MakeMenuButton("统计与日志", async () =>
        {
            using var form = new AdminDashboardForm(_apiClient, _currentUser, _uploadPackageInspector, _platformClientPackageBuilder, _taskProgressManager);
            form.ShowDialog(this);
            await Task.CompletedTask;
        }));
        _buttonPanel.Controls.Add(MakeMenuButton("用户管理", async () =>
        {
            using var form = new UserManagementForm(_apiClient);
            form.ShowDialog(this);
            await Task.CompletedTask;
        }));
        _buttonPanel.Controls.Add(MakeMenuButton("游戏管理", async () =>
        {
            using var form = new GameManagementForm(_apiClient, _catalogChanged);
            form.ShowDialog(this);
            await Task.CompletedTask;
        }));
        _buttonPanel.Controls.Add(MakeMenuButton("分类管理", async () =>
        {
            using var form = new CategoryManagementForm(_apiClient, _catalogChanged);
            form.ShowDialog(this);
            await Task.CompletedTask;
        }));
        _buttonPanel.Controls.Add(MakeMenuButton("上传申请", async () =>
        {
            using var form = new PermissionManagementForm(_apiClient);
            form.ShowDialog(this);
            await Task.CompletedTask;
        }));
        _buttonPanel.Controls.Add(MakeMenuButton("待审投稿", async () =>
        {
            using var form = new SubmissionManagementForm(_apiClient, _catalogChanged, _taskProgressManager);
            form.ShowDialog(this);
            await Task.CompletedTask;
        }));

        // Docking is laid out from the last-added control backwards, so the hint added after the
        // panel claims the top strip first and the panel fills what remains.
        Controls.Add(_buttonPanel);
        Controls.Add(hint);

        Shown += (_, _) =>
        {
            // Guarded so the handler does nothing if no menu buttons were added.
            if (_buttonPanel.Controls.Count > 0)
            {
                _buttonPanel.Controls[0].Focus();
            }
        };

        KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == Keys.Escape)
            {
                Close();
            }
        };
    }

    public void RefreshAll()
    {
    }

    /// <summary>
    /// Every button gets the same fixed 320 by 44 size with a 12-pixel bottom margin, so the
    /// top-down panel stacks them as an even column that scrolls once it outgrows the window.
    /// </summary>
    private static Button MakeMenuButton(string text, Func<Task> onClick)
    {
        var button = new Button
        {
            Text = text,
            AccessibleName = text,
            AutoSize = false,
            Width = 320,
            Height = 44,
            Margin = new Padding(0, 0, 0, 12)
        };
        // The handler awaits the callback, so any code placed after the dialog closes runs before
        // the click is considered finished.
        button.Click += async (_, _) =>
        {
            await onClick();
        };
        return button;
    }
}
