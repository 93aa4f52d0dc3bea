/*
 * Modal settings form that takes every current setting as a constructor argument, shows four
 * category pages switched by a list box, and returns the edited values through read-only
 * properties. The constructor builds all pages up front and stores them by list index. Selecting a
 * category swaps the matching page into a host panel, so edits on pages that are not shown are
 * kept. Enum values become combo box indices on the way in and enums again on the way out, using
 * index tables that must stay aligned with the item arrays. The properties query the live
 * controls, so they reflect whatever the user left when they are read.
 */
using TorraVan.Client.Core.Models;

namespace TorraVan.Client.WinForms.Dialogs;

public sealed class SettingsDialog : Form
{
    /// <summary>
    /// Item order matters: index 0, 1 and 2 are the positions that CreateNotificationModeComboBox
    /// writes and GetNotificationMode reads back, so reordering these entries without changing both
    /// switches swaps the saved modes.
    /// </summary>
    private static readonly string[] NotificationModeItems =
    {
        "托盘通知",
        "播放音效",
        "关闭"
    };

    /// <summary>
    /// Index 0 maps to ProgressWindow and index 1 to Silent in CreateTransferDisplayModeComboBox
    /// and GetTransferDisplayMode, so the order here is tied to those two methods.
    /// </summary>
    private static readonly string[] TransferDisplayModeItems =
    {
        "显示进度",
        "静默"
    };

    /// <summary>
    /// Read by BuildNotificationPage to decide the row count and whether the upload-permission row
    /// is added. It has to be assigned before that builder runs from the constructor.
    /// </summary>
    private readonly bool _showUploadPermissionNotificationSetting;
    private readonly Panel _contentHost;
    private readonly ListBox _categoryListBox;
    /// <summary>
    /// Keys are the list box indices 0 to 3 and match the order of the category items. Pages live
    /// here rather than in the form's control tree whenever they are not displayed.
    /// </summary>
    private readonly Dictionary<int, Control> _pages = new();
    /// <summary>
    /// This field and the other null-forgiven control fields are assigned by the page builders
    /// during construction. They are non-null once the constructor returns.
    /// </summary>
    private TextBox _libraryPathBox = null!;
    private ComboBox _autoUpdateModeComboBox = null!;
    private CheckBox _autoStartAppCheckBox = null!;
    private CheckBox _allowBackgroundServiceToLaunchClientCheckBox = null!;
    private CheckBox _hideToTrayOnStartupCheckBox = null!;
    private ComboBox _gameUpdateNotificationModeComboBox = null!;
    private ComboBox _platformUpdateNotificationModeComboBox = null!;
    private ComboBox _submissionStatusNotificationModeComboBox = null!;
    private ComboBox _uploadPermissionNotificationModeComboBox = null!;
    private ComboBox _followedDeveloperNotificationModeComboBox = null!;
    private ComboBox _cloudSaveUploadSuccessNotificationModeComboBox = null!;
    private CheckBox _cloudSaveEnabledCheckBox = null!;
    private ComboBox _cloudSaveDownloadDisplayModeComboBox = null!;
    private ComboBox _cloudSaveUploadDisplayModeComboBox = null!;
    private Label _autoUpdateHintLabel = null!;

    public SettingsDialog(
        string libraryPath,
        AutoUpdateMode autoUpdateMode,
        bool autoStartApp,
        bool allowBackgroundServiceToLaunchClient,
        bool hideToTrayOnStartup,
        bool cloudSaveEnabled,
        TransferDisplayMode cloudSaveDownloadDisplayMode,
        TransferDisplayMode cloudSaveUploadDisplayMode,
        NotificationMode gameUpdateNotificationMode,
        NotificationMode platformUpdateNotificationMode,
        NotificationMode submissionStatusNotificationMode,
        NotificationMode uploadPermissionNotificationMode,
        NotificationMode followedDeveloperNotificationMode,
        NotificationMode cloudSaveUploadSuccessNotificationMode,
        bool showUploadPermissionNotificationSetting)
    {
        // Stored first because BuildNotificationPage, called further down, depends on it.
        _showUploadPermissionNotificationSetting = showUploadPermissionNotificationSetting;

        Text = "设置";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 460);
        MinimumSize = new Size(720, 460);

        var root = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12)
        };

        // Two rows: the content row takes all remaining height, and the button row shrinks to the
        // buttons' auto size.
        var outerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        outerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        outerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        outerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var contentLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };
        // A fixed 180-pixel column for the category list, with the page host taking the rest of
        // the width.
        contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
        contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        _categoryListBox = new ListBox
        {
            Dock = DockStyle.Fill,
            AccessibleName = "设置类别",
            TabIndex = 0
        };
        _categoryListBox.Items.AddRange(new object[] { "游戏库", "自动更新", "云存档", "通知" });
        // Hooked before any pages exist. It first fires when SelectedIndex is set near the end of
        // the constructor, and by then the dictionary is filled.
        _categoryListBox.SelectedIndexChanged += (_, _) => ShowSelectedPage();

        _contentHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 0, 0, 0)
        };

        // All four pages are built eagerly, so every backing control field is set before any
        // property can be read, including fields on pages the user never opens.
        _pages[0] = BuildLibraryPage(libraryPath);
        _pages[1] = BuildUpdatePage(autoUpdateMode, autoStartApp, allowBackgroundServiceToLaunchClient, hideToTrayOnStartup);
        _pages[2] = BuildCloudSavePage(cloudSaveEnabled, cloudSaveDownloadDisplayMode, cloudSaveUploadDisplayMode);
        _pages[3] = BuildNotificationPage(
            gameUpdateNotificationMode,
            platformUpdateNotificationMode,
            submissionStatusNotificationMode,
            uploadPermissionNotificationMode,
            followedDeveloperNotificationMode,
            cloudSaveUploadSuccessNotificationMode);

        contentLayout.Controls.Add(_categoryListBox, 0, 0);
        contentLayout.Controls.Add(_contentHost, 1, 0);

        // With RightToLeft flow, the first control added sits at the right edge. The OK button
        // therefore ends up rightmost, with Cancel to its left.
        var buttonPanel = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Dock = DockStyle.Top
        };

        // Setting DialogResult on the button lets a click close a modal dialog with that result
        // and no Click handler.
        var okButton = new Button
        {
            Text = "确定(&O)",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            AccessibleName = "确定",
            TabIndex = 100
        };

        var cancelButton = new Button
        {
            Text = "取消(&C)",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
            AccessibleName = "取消",
            TabIndex = 101,
            Margin = new Padding(8, 0, 0, 0)
        };

        buttonPanel.Controls.Add(okButton);
        buttonPanel.Controls.Add(cancelButton);

        outerLayout.Controls.Add(contentLayout, 0, 0);
        outerLayout.Controls.Add(buttonPanel, 0, 1);

        root.Controls.Add(outerLayout);
        Controls.Add(root);

        // Enter triggers OK and Escape triggers Cancel, anywhere in the form.
        AcceptButton = okButton;
        CancelButton = cancelButton;
        // Raises SelectedIndexChanged and so runs ShowSelectedPage, which puts the library page in
        // the host. This must come after _pages is populated.
        _categoryListBox.SelectedIndex = 0;

        // Focus is moved only once the form is visible, because focusing a control before the
        // window is shown has no effect.
        Shown += (_, _) => _categoryListBox.Focus();
        // Pages out of the host are no children of the form, so they are disposed with it here.
        Disposed += (_, _) =>
        {
            foreach (var page in _pages.Values)
            {
                page.Dispose();
            }
        };
    }

    /// <summary>
    /// Surrounding whitespace is trimmed on read. A path chosen via Browse is stored untrimmed in
    /// the box, but it still comes out trimmed here.
    /// </summary>
    public string GameLibraryPath => _libraryPathBox.Text.Trim();

    /// <summary>
    /// Reverses the mapping in BuildUpdatePage. Index 1 gives AutoCheckOnly, 2 gives
    /// AutoDownloadAndInstall, and anything else, including -1, gives Disabled.
    /// </summary>
    public AutoUpdateMode AutoUpdateMode =>
        _autoUpdateModeComboBox.SelectedIndex switch
        {
            1 => AutoUpdateMode.AutoCheckOnly,
            2 => AutoUpdateMode.AutoDownloadAndInstall,
            _ => AutoUpdateMode.Disabled
        };

    public bool AutoStartApp => _autoStartAppCheckBox.Checked;

    public bool AllowBackgroundServiceToLaunchClient => _allowBackgroundServiceToLaunchClientCheckBox.Checked;

    public bool HideToTrayOnStartup => _hideToTrayOnStartupCheckBox.Checked;

    public bool CloudSaveEnabled => _cloudSaveEnabledCheckBox.Checked;

    /// <summary>
    /// When cloud save is unchecked these combo boxes are hidden, but they still hold a selection.
    /// Their value is returned whatever the checkbox state.
    /// </summary>
    public TransferDisplayMode CloudSaveDownloadDisplayMode =>
        GetTransferDisplayMode(_cloudSaveDownloadDisplayModeComboBox);

    public TransferDisplayMode CloudSaveUploadDisplayMode =>
        GetTransferDisplayMode(_cloudSaveUploadDisplayModeComboBox);

    public NotificationMode GameUpdateNotificationMode => GetNotificationMode(_gameUpdateNotificationModeComboBox);

    public NotificationMode PlatformUpdateNotificationMode => GetNotificationMode(_platformUpdateNotificationModeComboBox);

    public NotificationMode SubmissionStatusNotificationMode => GetNotificationMode(_submissionStatusNotificationModeComboBox);

    /// <summary>
    /// The combo box is created whether or not its row is shown. When the row is hidden, this
    /// returns the constructor's value after the round trip through the index mapping, so an
    /// unmapped mode comes back as HiddenNotification.
    /// </summary>
    public NotificationMode UploadPermissionNotificationMode =>
        _uploadPermissionNotificationModeComboBox is null
            ? NotificationMode.HiddenNotification
            : GetNotificationMode(_uploadPermissionNotificationModeComboBox);

    public NotificationMode FollowedDeveloperNotificationMode => GetNotificationMode(_followedDeveloperNotificationModeComboBox);

    public NotificationMode CloudSaveUploadSuccessNotificationMode => GetNotificationMode(_cloudSaveUploadSuccessNotificationModeComboBox);

    /// <summary>
    /// Clear removes the current page from the host without disposing it, so the page object and
    /// its edited values survive in _pages and can be shown again later.
    /// </summary>
    private void ShowSelectedPage()
    {
        _contentHost.Controls.Clear();

        // If nothing is selected, SelectedIndex is -1 and no page matches, so the host is left
        // empty.
        if (_pages.TryGetValue(_categoryListBox.SelectedIndex, out var page))
        {
            _contentHost.Controls.Add(page);
        }
    }

    private Control BuildLibraryPage(string libraryPath)
    {
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12)
        };

        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        var hintLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            Text = "游戏库目录用于保存已下载的游戏和本地游戏索引。更换目录后，平台会在新目录中重新读取游戏库内容。",
            Margin = new Padding(0, 0, 0, 12)
        };

        var pathLabel = new Label
        {
            Text = "游戏库目录",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6),
            AccessibleName = "游戏库目录"
        };

        var pathRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };

        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _libraryPathBox = new TextBox
        {
            Dock = DockStyle.Top,
            Text = libraryPath,
            PlaceholderText = "请输入游戏库目录",
            AccessibleName = "游戏库目录",
            TabIndex = 10
        };

        var browseButton = new Button
        {
            Text = "浏览(&B)",
            AutoSize = true,
            AccessibleName = "浏览游戏库目录",
            TabIndex = 11,
            Margin = new Padding(8, 0, 0, 0)
        };

        // Seeds the folder picker with the current trimmed text. Only an OK result overwrites the
        // box, so cancelling keeps whatever the user typed.
        browseButton.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "请选择游戏库目录",
                SelectedPath = _libraryPathBox.Text.Trim(),
                ShowNewFolderButton = true
            };

            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _libraryPathBox.Text = dialog.SelectedPath;
            }
        };

        pathRow.Controls.Add(_libraryPathBox, 0, 0);
        pathRow.Controls.Add(browseButton, 1, 0);

        page.Controls.Add(hintLabel, 0, 0);
        page.Controls.Add(pathLabel, 0, 1);
        page.Controls.Add(pathRow, 0, 2);

        return page;
    }

    private Control BuildUpdatePage(
        AutoUpdateMode autoUpdateMode,
        bool autoStartApp,
        bool allowBackgroundServiceToLaunchClient,
        bool hideToTrayOnStartup)
    {
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(12)
        };

        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        var hintLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Text = "后台服务会负责接收更新通知并在需要时协助客户端处理任务。你可以选择只提醒，或者自动下载并安装更新。",
            Margin = new Padding(0, 0, 0, 12)
        };

        var modeLabel = new Label
        {
            Text = "自动更新策略",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6),
            AccessibleName = "自动更新策略"
        };

        _autoUpdateModeComboBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "自动更新策略",
            TabIndex = 20,
            Dock = DockStyle.Top
        };
        _autoUpdateModeComboBox.Items.AddRange(new object[]
        {
            "关闭自动更新",
            "仅检查更新",
            "自动下载并安装更新"
        });
        // Unknown enum values fall back to index 0, which reads back as Disabled. For example,
        // AutoDownloadAndInstall selects index 2, and the AutoUpdateMode property maps 2 back to
        // AutoDownloadAndInstall.
        _autoUpdateModeComboBox.SelectedIndex = autoUpdateMode switch
        {
            AutoUpdateMode.AutoCheckOnly => 1,
            AutoUpdateMode.AutoDownloadAndInstall => 2,
            _ => 0
        };

        _autoStartAppCheckBox = new CheckBox
        {
            AutoSize = true,
            Text = "开机时自动启动平台客户端",
            AccessibleName = "开机时自动启动平台客户端",
            Checked = autoStartApp,
            TabIndex = 21,
            Margin = new Padding(0, 12, 0, 0)
        };

        _allowBackgroundServiceToLaunchClientCheckBox = new CheckBox
        {
            AutoSize = true,
            Text = "必要时允许后台服务拉起平台客户端",
            AccessibleName = "必要时允许后台服务拉起平台客户端",
            Checked = allowBackgroundServiceToLaunchClient,
            TabIndex = 22,
            Margin = new Padding(0, 8, 0, 0)
        };

        _hideToTrayOnStartupCheckBox = new CheckBox
        {
            AutoSize = true,
            Text = "启动时隐藏到托盘",
            AccessibleName = "启动时隐藏到托盘",
            Checked = hideToTrayOnStartup,
            TabIndex = 23,
            Margin = new Padding(0, 8, 0, 0)
        };

        // Must exist before RefreshAutoUpdateHint runs below, because that method writes to it
        // directly.
        _autoUpdateHintLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 12, 0, 0)
        };

        // The handler is attached after SelectedIndex was set above, so that assignment did not
        // trigger it. The explicit call fills the hint for the initial mode.
        _autoUpdateModeComboBox.SelectedIndexChanged += (_, _) => RefreshAutoUpdateHint();
        RefreshAutoUpdateHint();

        page.Controls.Add(hintLabel, 0, 0);
        page.Controls.Add(modeLabel, 0, 1);
        page.Controls.Add(_autoUpdateModeComboBox, 0, 2);
        page.Controls.Add(_autoStartAppCheckBox, 0, 3);
        page.Controls.Add(_allowBackgroundServiceToLaunchClientCheckBox, 0, 4);
        page.Controls.Add(_hideToTrayOnStartupCheckBox, 0, 5);
        page.Controls.Add(_autoUpdateHintLabel, 0, 6);

        return page;
    }

    /// <summary>
    /// Reads the AutoUpdateMode property, which comes from the combo box's current index. The text
    /// therefore follows the live selection, not the constructor argument.
    /// </summary>
    private void RefreshAutoUpdateHint()
    {
        _autoUpdateHintLabel.Text = AutoUpdateMode switch
        {
            AutoUpdateMode.Disabled => "已关闭：后台更新服务会保持常驻，但不会自动检查游戏更新。",
            AutoUpdateMode.AutoCheckOnly => "仅检查：后台更新服务会定期检查已安装游戏的新版本，但不会自动下载或安装。",
            AutoUpdateMode.AutoDownloadAndInstall => "自动下载并安装：后台更新服务会定期检查更新，游戏未运行时自动安装；如果游戏正在运行，会等待你退出游戏后再继续。",
            _ => string.Empty
        };
    }

    private Control BuildCloudSavePage(
        bool cloudSaveEnabled,
        TransferDisplayMode cloudSaveDownloadDisplayMode,
        TransferDisplayMode cloudSaveUploadDisplayMode)
    {
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(12)
        };

        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        var hintLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Text = "云存档会在启动游戏前检查本地与云端差异，并在游戏结束后于后台尝试上传变更。为了保护玩家存档，下载覆盖前会先校验、备份，再正式替换。",
            Margin = new Padding(0, 0, 0, 12)
        };

        _cloudSaveEnabledCheckBox = new CheckBox
        {
            AutoSize = true,
            Text = "启用汪汪云存档服务",
            AccessibleName = "启用汪汪云存档服务",
            Checked = cloudSaveEnabled,
            TabIndex = 24,
            Margin = new Padding(0, 0, 0, 8)
        };

        var downloadLabel = CreateSettingLabel("当下载存档时");
        _cloudSaveDownloadDisplayModeComboBox = CreateTransferDisplayModeComboBox(
            cloudSaveDownloadDisplayMode,
            25);

        var uploadLabel = CreateSettingLabel("当上传存档时");
        _cloudSaveUploadDisplayModeComboBox = CreateTransferDisplayModeComboBox(
            cloudSaveUploadDisplayMode,
            26);

        // Local function that captures the two labels created above. Unchecking cloud save hides
        // both labels and both combo boxes, but it leaves their selections as they are.
        void RefreshCloudSaveModeState()
        {
            var enabled = _cloudSaveEnabledCheckBox.Checked;

            downloadLabel.Visible = enabled;
            _cloudSaveDownloadDisplayModeComboBox.Visible = enabled;
            uploadLabel.Visible = enabled;
            _cloudSaveUploadDisplayModeComboBox.Visible = enabled;
        }

        _cloudSaveEnabledCheckBox.CheckedChanged += (_, _) => RefreshCloudSaveModeState();
        // Applies the initial visibility, because CheckedChanged only fires on later changes.
        RefreshCloudSaveModeState();

        page.Controls.Add(hintLabel, 0, 0);
        page.Controls.Add(_cloudSaveEnabledCheckBox, 0, 1);
        page.Controls.Add(downloadLabel, 0, 2);
        page.Controls.Add(_cloudSaveDownloadDisplayModeComboBox, 0, 3);
        page.Controls.Add(uploadLabel, 0, 4);
        page.Controls.Add(_cloudSaveUploadDisplayModeComboBox, 0, 5);

        return page;
    }

    private Control BuildNotificationPage(
        NotificationMode gameUpdateNotificationMode,
        NotificationMode platformUpdateNotificationMode,
        NotificationMode submissionStatusNotificationMode,
        NotificationMode uploadPermissionNotificationMode,
        NotificationMode followedDeveloperNotificationMode,
        NotificationMode cloudSaveUploadSuccessNotificationMode)
    {
        // Eleven rows hold the hint plus five label and combo box pairs. Two more rows are added
        // when the upload-permission pair is shown.
        var rowCount = _showUploadPermissionNotificationSetting ? 13 : 11;
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = rowCount,
            Padding = new Padding(12)
        };

        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        var hintLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Text = "你可以分别设置不同通知事件的提示方式。托盘通知适合即时提醒，播放音效的具体声音后续会继续补充。",
            Margin = new Padding(0, 0, 0, 12)
        };

        _gameUpdateNotificationModeComboBox = CreateNotificationModeComboBox(gameUpdateNotificationMode, 30);
        _platformUpdateNotificationModeComboBox = CreateNotificationModeComboBox(platformUpdateNotificationMode, 31);
        _submissionStatusNotificationModeComboBox = CreateNotificationModeComboBox(submissionStatusNotificationMode, 32);
        // Created even when its row is not added below, so the backing field is always set.
        _uploadPermissionNotificationModeComboBox = CreateNotificationModeComboBox(uploadPermissionNotificationMode, 33);
        _followedDeveloperNotificationModeComboBox = CreateNotificationModeComboBox(followedDeveloperNotificationMode, 34);
        _cloudSaveUploadSuccessNotificationModeComboBox = CreateNotificationModeComboBox(cloudSaveUploadSuccessNotificationMode, 35);

        page.Controls.Add(hintLabel, 0, 0);
        page.Controls.Add(CreateSettingLabel("当游戏有更新时"), 0, 1);
        page.Controls.Add(_gameUpdateNotificationModeComboBox, 0, 2);
        page.Controls.Add(CreateSettingLabel("当平台客户端有更新时"), 0, 3);
        page.Controls.Add(_platformUpdateNotificationModeComboBox, 0, 4);
        page.Controls.Add(CreateSettingLabel("当投稿状态有变化时"), 0, 5);
        page.Controls.Add(_submissionStatusNotificationModeComboBox, 0, 6);
        page.Controls.Add(CreateSettingLabel("当我关注的开发者有新游戏发布时"), 0, 7);
        page.Controls.Add(_followedDeveloperNotificationModeComboBox, 0, 8);
        page.Controls.Add(CreateSettingLabel("当存档上传成功时"), 0, 9);
        page.Controls.Add(_cloudSaveUploadSuccessNotificationModeComboBox, 0, 10);

        // The optional pair goes in the last two rows, which exist only when rowCount is 13.
        if (_showUploadPermissionNotificationSetting)
        {
            page.Controls.Add(CreateSettingLabel("当上传权限申请结果返回时"), 0, 11);
            page.Controls.Add(_uploadPermissionNotificationModeComboBox, 0, 12);
        }

        return page;
    }

    /// <summary>
    /// Shared by the cloud save and notification pages. The label text doubles as its accessible
    /// name.
    /// </summary>
    private static Label CreateSettingLabel(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6),
            AccessibleName = text
        };
    }

    private static ComboBox CreateNotificationModeComboBox(NotificationMode mode, int tabIndex)
    {
        var comboBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Top,
            TabIndex = tabIndex
        };

        comboBox.Items.AddRange(NotificationModeItems);
        // For example, PlaySound selects index 1, which GetNotificationMode turns back into
        // PlaySound. Any value other than PlaySound or SystemNotification selects index 2, which
        // reads back as HiddenNotification.
        comboBox.SelectedIndex = mode switch
        {
            NotificationMode.PlaySound => 1,
            NotificationMode.SystemNotification => 0,
            _ => 2
        };

        return comboBox;
    }

    private static ComboBox CreateTransferDisplayModeComboBox(TransferDisplayMode mode, int tabIndex)
    {
        var comboBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Top,
            TabIndex = tabIndex
        };

        comboBox.Items.AddRange(TransferDisplayModeItems);
        // Any value other than ProgressWindow selects index 1, so it reads back as Silent.
        comboBox.SelectedIndex = mode == TransferDisplayMode.ProgressWindow ? 0 : 1;
        return comboBox;
    }

    private static NotificationMode GetNotificationMode(ComboBox comboBox)
    {
        // Index -1 (no selection) falls into the default branch and yields HiddenNotification.
        return comboBox.SelectedIndex switch
        {
            0 => NotificationMode.SystemNotification,
            1 => NotificationMode.PlaySound,
            _ => NotificationMode.HiddenNotification
        };
    }

    private static TransferDisplayMode GetTransferDisplayMode(ComboBox comboBox)
    {
        // Only index 0 yields ProgressWindow. Index 1 and index -1 both yield Silent.
        return comboBox.SelectedIndex == 0
            ? TransferDisplayMode.ProgressWindow
            : TransferDisplayMode.Silent;
    }
}
