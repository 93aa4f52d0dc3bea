/*
 * Provides the WinForms dialogs for asking permission to upload, uploading a new game, releasing a
 * game update and releasing the platform client. Each dialog exposes trimmed or normalized getters
 * over its controls, and a ValidatePayload method that returns the first failing rule's message or
 * null. The three BaseArchiveDialog subclasses route the base class's ValidateDialogPayload hook
 * to that method. The platform release dialog also builds an update package and then an installer
 * on worker threads. It posts their progress back to the UI thread and holds the package-check
 * state during the package build, so validation refuses while that work runs.
 */
using TorraVan.Client.Core.Utilities;
using TorraVan.Client.Services.GameLibrary;

namespace TorraVan.Client.WinForms.Dialogs;

/// <summary>
/// Derives from Form directly, so unlike the other dialogs it has no archive selection or
/// package-check state, and ValidatePayload only checks the two text fields.
/// </summary>
public sealed class UploadPermissionRequestDialog : Form
{
    private readonly TextBox _gameNameBox;
    private readonly TextBox _summaryBox;

    public UploadPermissionRequestDialog()
    {
        Text = "申请上传权限";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(540, 360);
        MinimumSize = new Size(540, 360);

        // The shell panel supplies the 12px inner margin so the layout table can simply fill it.
        var shell = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12)
        };

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Row 0 takes all remaining height and row 1 sizes to the button strip, so resizing the
        // dialog grows only the form area.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var formPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2
        };
        // The label column sizes to its widest label and the input column takes the rest; the
        // second row stretches so the multiline summary box grows with the window.
        formPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        formPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        formPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        formPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var gameNameLabel = new Label
        {
            Text = "游戏名称",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            AccessibleName = "游戏名称"
        };
        _gameNameBox = new TextBox
        {
            Dock = DockStyle.Top,
            PlaceholderText = "请输入计划上传的游戏名",
            AccessibleName = "游戏名称",
            TabIndex = 0
        };

        var summaryLabel = new Label
        {
            Text = "简要信息",
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Top,
            AccessibleName = "简要信息"
        };
        _summaryBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            PlaceholderText = "请输入简要介绍、游戏来源和内容说明",
            AccessibleName = "简要信息",
            TabIndex = 1
        };

        formPanel.Controls.Add(gameNameLabel, 0, 0);
        formPanel.Controls.Add(_gameNameBox, 1, 0);
        formPanel.Controls.Add(summaryLabel, 0, 1);
        formPanel.Controls.Add(_summaryBox, 1, 1);

        // Create returns the button container and hands out the OK and Cancel buttons through out
        // parameters, so they can be wired as AcceptButton and CancelButton below.
        var buttons = DialogButtonFactory.Create(out var okButton, out var cancelButton);
        root.Controls.Add(formPanel, 0, 0);
        root.Controls.Add(buttons, 0, 1);
        shell.Controls.Add(root);
        Controls.Add(shell);

        AcceptButton = okButton;
        CancelButton = cancelButton;
        // Focus is requested on Shown, because a control on a form that is not yet visible cannot
        // take focus.
        Shown += (_, _) => _gameNameBox.Focus();
    }

    /// <summary>
    /// Trimmed on every read, so whitespace-only input reads as an empty string.
    /// </summary>
    public string GameName => _gameNameBox.Text.Trim();

    public string Summary => _summaryBox.Text.Trim();

    /// <summary>
    /// Checks run in order and the first failure's message is returned; null means valid.
    /// </summary>
    public string? ValidatePayload()
    {
        if (string.IsNullOrWhiteSpace(GameName))
        {
            return "请填写游戏名称。";
        }

        // Length counts characters after trimming, so "  abc  " gives 3 and fails, while ten CJK
        // characters pass.
        if (Summary.Length < 10)
        {
            return "简要信息至少需要 10 个字符。";
        }

        return null;
    }
}

/// <summary>
/// The constructor adds its fields through base-class helpers, then sets their order by key.
/// CaptureInitialInputState is called last, after every field exists.
/// </summary>
public sealed class GameUploadDialog : BaseArchiveDialog
{
    private readonly TextBox _titleBox;
    private readonly TextBox _versionBox;
    private readonly TextBox _descriptionBox;
    private readonly TextBox _savePathBox;
    private readonly TextBox _notesBox;
    private readonly CheckBox _allowFileModificationsCheckBox;

    public GameUploadDialog(UploadPackageInspector inspector)
        : base("上传游戏", inspector, platformPackage: false, minimumSize: new Size(680, 560))
    {
        _titleBox = AddTextField("游戏名称", "游戏名称");
        _versionBox = AddTextField("版本", "版本");
        _descriptionBox = AddMultilineField("介绍", "介绍");
        _savePathBox = AddTextField("游戏存档文件/目录", "游戏存档文件/目录");
        _savePathBox.PlaceholderText = @"例如 data\save 或 gamesave\save.sav";
        _allowFileModificationsCheckBox = AddCheckBoxField("允许玩家修改游戏文件", "允许玩家修改游戏文件");
        _notesBox = AddMultilineField("备注", "备注");
        SetFieldOrder(["title", "version", "description", "save_path", "allow_modify", "package", "entry", "notes"]);
        CaptureInitialInputState();
    }

    public string TitleText => _titleBox.Text.Trim();

    public string VersionText => _versionBox.Text.Trim();

    public string DescriptionText => _descriptionBox.Text.Trim();

    /// <summary>
    /// Unlike the other getters this one goes through NormalizeRelativeGamePath, whose result
    /// drives the relative-path check in ValidatePayload.
    /// </summary>
    public string SavePathText => NormalizeRelativeGamePath(_savePathBox.Text);

    public string NotesText => _notesBox.Text.Trim();
    public bool AllowFileModifications => _allowFileModificationsCheckBox.Checked;

    /// <summary>
    /// Order matters: while the package is still being checked, that message is returned before any
    /// field rule. Version is tested for presence and then for the four-part numeric format. The
    /// archive selection is checked before its root directory.
    /// </summary>
    public string? ValidatePayload()
    {
        if (PackageCheckInProgress)
        {
            return "压缩包仍在检查中，请稍候。";
        }

        if (string.IsNullOrWhiteSpace(TitleText))
        {
            return "请填写游戏名称。";
        }

        if (string.IsNullOrWhiteSpace(VersionText))
        {
            return "请填写版本。";
        }

        if (!ValidationRules.IsValidVersion(VersionText))
        {
            return "版本号必须为四段数字格式，例如 1.0.0.0。";
        }

        if (DescriptionText.Length < 10)
        {
            return "游戏介绍至少需要 10 个字符。";
        }

        // A non-blank box that normalizes to blank means the normalizer rejected the path; a blank
        // box means no save path and is allowed.
        if (!string.IsNullOrWhiteSpace(_savePathBox.Text) && string.IsNullOrWhiteSpace(SavePathText))
        {
            return "游戏存档文件/目录必须是游戏目录内的相对路径。";
        }

        var archiveValidation = ValidateArchiveSelection();
        if (!string.IsNullOrWhiteSpace(archiveValidation))
        {
            return archiveValidation;
        }

        // The package root is checked against the entered title, so editing the title can make a
        // previously accepted archive fail.
        return ValidateGamePackageRootDirectory(TitleText);
    }

    /// <summary>
    /// Adapts the base class's validation hook to the public method so both paths apply the same
    /// rules.
    /// </summary>
    protected override string? ValidateDialogPayload()
    {
        return ValidatePayload();
    }
}

/// <summary>
/// Update flow for an existing game: the title is fixed by the caller rather than edited, and the
/// save path starts from the game's current value.
/// </summary>
public sealed class GameReleaseDialog : BaseArchiveDialog
{
    private readonly string _gameTitle;
    private readonly TextBox _versionBox;
    private readonly TextBox _savePathBox;
    private readonly TextBox _changelogBox;
    private readonly CheckBox _allowFileModificationsCheckBox;

    public GameReleaseDialog(string currentVersion, string? currentSavePath, string gameTitle, UploadPackageInspector inspector)
        : base($"更新游戏 - {gameTitle}", inspector, platformPackage: false, minimumSize: new Size(680, 500))
    {
        // Trimmed once here so the root-directory check in ValidatePayload compares against the
        // same trimmed title each time.
        _gameTitle = gameTitle.Trim();
        AddInfoLine($"当前版本：{currentVersion}");
        _versionBox = AddTextField("新版本", "新版本");
        _versionBox.PlaceholderText = "例如 1.0.0.1";
        _savePathBox = AddTextField("游戏存档文件/目录", "游戏存档文件/目录");
        _savePathBox.PlaceholderText = @"例如 data\save 或 gamesave\save.sav";
        // A null current save path becomes an empty box, which validation treats as no save path.
        _savePathBox.Text = currentSavePath ?? string.Empty;
        _allowFileModificationsCheckBox = AddCheckBoxField("允许玩家修改游戏文件", "允许玩家修改游戏文件");
        _changelogBox = AddMultilineField("更新日志", "更新日志");
        _changelogBox.PlaceholderText = "请输入本次更新日志";
        SetFieldOrder(["version", "save_path", "allow_modify", "changelog", "package", "entry"]);
        // Runs after the save path is pre-filled, so that value is part of the captured initial
        // state.
        CaptureInitialInputState();
    }

    public string VersionText => _versionBox.Text.Trim();

    public string SavePathText => NormalizeRelativeGamePath(_savePathBox.Text);

    public string Changelog => _changelogBox.Text.Trim();
    public bool AllowFileModifications => _allowFileModificationsCheckBox.Checked;

    public string? ValidatePayload()
    {
        if (PackageCheckInProgress)
        {
            return "压缩包仍在检查中，请稍候。";
        }

        if (string.IsNullOrWhiteSpace(VersionText))
        {
            return "请填写新版本号。";
        }

        if (!ValidationRules.IsValidVersion(VersionText))
        {
            return "版本号必须为四段数字格式，例如 1.0.0.1。";
        }

        // Only 2 characters are required after trimming, looser than the 10 required for a new
        // game's description.
        if (Changelog.Length < 2)
        {
            return "请填写更新日志。";
        }

        if (!string.IsNullOrWhiteSpace(_savePathBox.Text) && string.IsNullOrWhiteSpace(SavePathText))
        {
            return "游戏存档文件/目录必须是游戏目录内的相对路径。";
        }

        var archiveValidation = ValidateArchiveSelection();
        if (!string.IsNullOrWhiteSpace(archiveValidation))
        {
            return archiveValidation;
        }

        return ValidateGamePackageRootDirectory(_gameTitle);
    }

    protected override string? ValidateDialogPayload()
    {
        return ValidatePayload();
    }
}

public sealed class PlatformClientReleaseDialog : BaseArchiveDialog
{
    private readonly PlatformClientPackageBuilder _packageBuilder;
    private readonly InstallerPackageBuilder _installerPackageBuilder;
    private readonly TextBox _versionBox;
    private readonly TextBox _installerPathBox;
    /// <summary>
    /// Null when the caller passes a blank directory, which disables the automatic build on Shown.
    /// </summary>
    private readonly string? _defaultSourceDirectory;
    /// <summary>
    /// Set after each successful package build and preferred over the default directory when the
    /// installer is built manually.
    /// </summary>
    private string? _lastSourceDirectory;
    /// <summary>
    /// Makes the automatic build on Shown run at most once per dialog instance.
    /// </summary>
    private bool _autoPrepared;

    public PlatformClientReleaseDialog(
        UploadPackageInspector inspector,
        PlatformClientPackageBuilder? packageBuilder = null,
        InstallerPackageBuilder? installerPackageBuilder = null,
        string? defaultSourceDirectory = null)
        : base("发布平台客户端", inspector, platformPackage: true, minimumSize: new Size(640, 260))
    {
        // When no builder is injected, each is constructed with a null argument.
        _packageBuilder = packageBuilder ?? new PlatformClientPackageBuilder(null);
        _installerPackageBuilder = installerPackageBuilder ?? new InstallerPackageBuilder(null);
        _defaultSourceDirectory = string.IsNullOrWhiteSpace(defaultSourceDirectory) ? null : defaultSourceDirectory;
        _versionBox = AddTextField("版本", "版本");
        _versionBox.PlaceholderText = "例如 0.2.0.1";
        AddActionRow("自动打包", CreateBuildPackageButton());
        // Read-only: its text is set only by BuildInstallerAsync, on success, and cleared on
        // failure.
        _installerPathBox = new TextBox
        {
            ReadOnly = true,
            Dock = DockStyle.Top,
            AccessibleName = "完整安装器"
        };
        var installerRowPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        installerRowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        installerRowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        installerRowPanel.Controls.Add(_installerPathBox, 0, 0);
        installerRowPanel.Controls.Add(CreateBuildInstallerButton(), 1, 0);
        AddFieldControl("installer", "完整安装器", installerRowPanel);
        SetFieldOrder(["version", "package"]);
        CaptureInitialInputState();
        // Builds from the default directory silently, so a failure leaves the dialog empty with no
        // message box. The flag is set before the await, so a second Shown during the build does
        // not start another.
        Shown += async (_, _) =>
        {
            if (_autoPrepared || string.IsNullOrWhiteSpace(_defaultSourceDirectory))
            {
                return;
            }

            _autoPrepared = true;
            await BuildPackageFromDirectoryAsync(_defaultSourceDirectory, silentOnFailure: true);
        };
    }

    public string VersionText => _versionBox.Text.Trim();

    public string? InstallerPath => _installerPathBox.Text.Trim();

    /// <summary>
    /// Checks run in order: pending package check, version, installer file, then the archive
    /// selection, whose null-or-message result is returned directly.
    /// </summary>
    public string? ValidatePayload()
    {
        if (PackageCheckInProgress)
        {
            return "压缩包仍在检查中，请稍候。";
        }

        if (string.IsNullOrWhiteSpace(VersionText))
        {
            return "请填写版本号。";
        }

        if (!ValidationRules.IsValidVersion(VersionText))
        {
            return "版本号必须为四段数字格式，例如 0.2.0.1。";
        }

        // Existence is checked at validation time, so an installer deleted after generation fails
        // here.
        if (string.IsNullOrWhiteSpace(InstallerPath) || !File.Exists(InstallerPath))
        {
            return "请先生成完整安装器。";
        }

        if (!Path.GetExtension(InstallerPath).Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return "完整安装器必须是 .exe 文件。";
        }

        return ValidateArchiveSelection();
    }

    protected override string? ValidateDialogPayload()
    {
        return ValidatePayload();
    }

    private Button CreateBuildPackageButton()
    {
        var button = new Button
        {
            Text = "从目录生成更新包",
            AutoSize = true,
            AccessibleName = "从目录生成更新包"
        };
        button.Click += async (_, _) => await BuildPackageFromDirectoryAsync();
        return button;
    }

    private Button CreateBuildInstallerButton()
    {
        var button = new Button
        {
            Text = "生成安装器",
            AutoSize = true,
            AccessibleName = "生成安装器"
        };
        button.Click += async (_, _) => await BuildInstallerAsync();
        return button;
    }

    /// <summary>
    /// Manual entry point. It ignores clicks while a build or check is in progress, asks for a
    /// folder, and shows errors.
    /// </summary>
    private async Task BuildPackageFromDirectoryAsync()
    {
        if (PackageCheckInProgress)
        {
            return;
        }

        using var dialog = new FolderBrowserDialog
        {
            Description = "请选择新版本平台客户端的发布输出目录",
            ShowNewFolderButton = false
        };

        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            return;
        }

        await BuildPackageFromDirectoryAsync(dialog.SelectedPath, silentOnFailure: false);
    }

    private async Task BuildPackageFromDirectoryAsync(string sourceDirectory, bool silentOnFailure)
    {
        // Set before the first await, so ValidatePayload refuses and repeat clicks are ignored.
        // The finally block resets it even when the build throws.
        SetPackageCheckState(true);
        using var progressDialog = new ProgressDialog("生成平台更新包", "正在准备平台客户端更新包");
        // Captured on the UI thread before Task.Run, because the progress callback runs on a
        // worker thread and must post back to touch controls.
        var uiContext = SynchronizationContext.Current;
        progressDialog.Show(this);
        progressDialog.UpdateProgress(0, "正在分析发布目录…");

        try
        {
            var result = await Task.Run(() => _packageBuilder.BuildFromDirectory(
                sourceDirectory,
                (percent, detail) =>
                {
                    // Checked on the worker to skip posting, and again inside the posted callback,
                    // because the dialog can be disposed between the post and its execution.
                    if (progressDialog.IsDisposed)
                    {
                        return;
                    }

                    uiContext?.Post(_ =>
                    {
                        if (progressDialog.IsDisposed)
                        {
                            return;
                        }

                        progressDialog.SetMessage("正在生成平台更新包");
                        progressDialog.UpdateProgress(percent, detail);
                    }, null);
                }));
            // The version box is overwritten with the version reported by the builder.
            _versionBox.Text = result.Version;
            _lastSourceDirectory = result.SourceDirectory;

            // ConfigureAwait(true) keeps the continuation on the UI thread, because the following
            // lines update controls.
            await LoadArchiveAsync(result.ArchivePath).ConfigureAwait(true);
            // The installer uses the same source directory and version as the package. Errors
            // thrown inside BuildInstallerAsync's try are handled there by clearing the path box,
            // not by the catch below.
            await BuildInstallerAsync(result.SourceDirectory, result.Version, silentOnFailure).ConfigureAwait(true);

            // After an automatic build, the state is captured again so the filled version and
            // archive count as initial input.
            if (silentOnFailure)
            {
                CaptureInitialInputState();
            }
        }
        catch (Exception ex)
        {
            if (!silentOnFailure)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            SetPackageCheckState(false);
            progressDialog.Close();
        }
    }

    /// <summary>
    /// Manual installer button. It needs a source directory and a version; the version is normally
    /// filled by a package build.
    /// </summary>
    private async Task BuildInstallerAsync()
    {
        // With no package built yet and a default directory configured, the default directory is
        // used.
        var sourceDirectory = _lastSourceDirectory ?? _defaultSourceDirectory;
        if (string.IsNullOrWhiteSpace(sourceDirectory))
        {
            MessageBox.Show(this, "缺少客户端发布目录，无法生成安装器。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        if (string.IsNullOrWhiteSpace(VersionText))
        {
            MessageBox.Show(this, "请先生成平台更新包，以便确定版本号。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        await BuildInstallerAsync(sourceDirectory, VersionText, silentOnFailure: false).ConfigureAwait(true);
    }

    private async Task BuildInstallerAsync(string sourceDirectory, string version, bool silentOnFailure)
    {
        using var progressDialog = new ProgressDialog("生成完整安装器", "正在生成平台客户端完整安装器");
        var uiContext = SynchronizationContext.Current;
        progressDialog.Show(this);
        // Pulses instead of showing a percentage because this builder reports only text detail;
        // each detail restarts the pulse with new text.
        progressDialog.StartPulse("正在调用 NSIS 构建安装器...");

        try
        {
            var installerPath = await Task.Run(() => _installerPackageBuilder.BuildFromDirectory(
                sourceDirectory,
                version,
                detail =>
                {
                    if (progressDialog.IsDisposed)
                    {
                        return;
                    }

                    uiContext?.Post(_ =>
                    {
                        if (progressDialog.IsDisposed)
                        {
                            return;
                        }

                        progressDialog.SetMessage("正在生成完整安装器");
                        progressDialog.StartPulse(detail);
                    }, null);
                })).ConfigureAwait(true);

            // Only a successful build writes the path; the catch clears it, so a stale path from
            // an earlier build cannot pass the existence check in ValidatePayload.
            _installerPathBox.Text = installerPath;
        }
        catch (Exception ex)
        {
            _installerPathBox.Clear();
            if (!silentOnFailure)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            progressDialog.Close();
        }
    }
}
