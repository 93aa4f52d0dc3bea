/*
 * Builds a modal form that asks for a 7z archive, inspects it in the background and collects
 * labeled fields that subclasses add. Every field goes through AddFieldControl, which appends a
 * row to a two-column grid and records the control under a key, and SetFieldOrder can later
 * rearrange those rows. Picking an archive runs the inspector off the UI thread while input
 * controls and both buttons are disabled, and the resulting report fills the executable list and
 * summary label and later backs ValidateGamePackageRootDirectory. On OK, the click handler and
 * OnFormClosing both call ValidateDialogPayload, and other user closes ask for confirmation when
 * the input differs from the snapshot taken by CaptureInitialInputState.
 */
using System.ComponentModel;
using System.Linq;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.GameLibrary;

namespace TorraVan.Client.WinForms.Dialogs;

public abstract class BaseArchiveDialog : Form
{
    private readonly UploadPackageInspector _inspector;
    private readonly bool _platformPackage;
    private readonly TableLayoutPanel _formLayout;
    private readonly TextBox _packagePathBox;
    private readonly ComboBox _entryComboBox;
    private readonly Label _packageInfoLabel;
    private readonly Button _browseButton;
    private readonly Button _okButton;
    private readonly Button _cancelButton;
    /// <summary>
    /// Maps each row's key to its input control; rows added by subclass helpers use GUID keys,
    /// which SetFieldOrder treats as unnamed.
    /// </summary>
    private readonly Dictionary<string, Control> _fieldControls = new();
    private readonly List<Control> _disableWhileChecking = [];
    /// <summary>
    /// Null until an inspection succeeds; cleared when a new archive starts loading and again on
    /// failure.
    /// </summary>
    private PackageInspectionReport? _currentPackageReport;
    /// <summary>
    /// Compared with a fresh signature on close; because the "package" row always adds to the
    /// signature, a subclass that never calls CaptureInitialInputState gets a confirmation prompt
    /// on every user close.
    /// </summary>
    private string _initialInputState = string.Empty;
    /// <summary>
    /// Set only by a valid OK click, so the close that follows is not treated as discarding input.
    /// </summary>
    private bool _skipCloseConfirmation;

    protected BaseArchiveDialog(string title, UploadPackageInspector inspector, bool platformPackage, Size minimumSize)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = minimumSize;
        MinimumSize = minimumSize;
        _inspector = inspector;
        _platformPackage = platformPackage;

        var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Row 0 holds the field grid and takes the remaining height; the buttons go into row 2.
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // RowCount starts at 0 and each add helper uses it as the new row index before
        // incrementing it.
        _formLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 0
        };
        // Labels size to their text and the input column takes the rest of the width.
        _formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        _packagePathBox = new TextBox { ReadOnly = true, Dock = DockStyle.Top, AccessibleName = "压缩包" };
        _entryComboBox = new ComboBox
        {
            Dock = DockStyle.Top,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "主执行文件"
        };

        _packageInfoLabel = new Label
        {
            Text = platformPackage ? "未选择平台更新包" : "未选择压缩包",
            AutoSize = true
        };

        _browseButton = new Button
        {
            Text = "选择 7z 压缩包",
            AutoSize = true
        };
        _browseButton.Click += async (_, _) => await BrowseArchiveAsync();

        var packageSelector = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        packageSelector.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        packageSelector.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        packageSelector.Controls.Add(_packagePathBox, 0, 0);
        packageSelector.Controls.Add(_browseButton, 1, 0);

        AddFieldControl("package", "压缩包", packageSelector);

        // Platform packages get no entry row, so the combo box is left out of the signature and
        // out of SetFieldOrder, though LoadArchiveAsync still fills it.
        if (!platformPackage)
        {
            AddFieldControl("entry", "主执行文件", _entryComboBox);
        }

        // Added right after the package (and entry) rows; SetFieldOrder keeps this label attached
        // to the row in front of it.
        AddStandaloneControl(_packageInfoLabel);

        _disableWhileChecking.AddRange([_entryComboBox, _browseButton]);

        var buttonPanel = DialogButtonFactory.Create(out _okButton, out _cancelButton);
        body.Controls.Add(_formLayout, 0, 0);
        body.Controls.Add(buttonPanel, 0, 2);
        root.Controls.Add(body);
        Controls.Add(root);
        // Enter triggers OK; because the OK button carries DialogResult.OK, the form closes after
        // the click unless HandleOkButtonClick resets it to None.
        AcceptButton = _okButton;
        CancelButton = _cancelButton;
        _okButton.Click += HandleOkButtonClick;
    }

    protected bool PackageCheckInProgress { get; private set; }

    public string PackagePath => _packagePathBox.Text.Trim();

    public string SelectedEntryExecutable => _entryComboBox.SelectedItem?.ToString() ?? string.Empty;

    /// <summary>
    /// Returns a backslash-joined relative path or an empty string for anything rejected. Example:
    /// " a / b " trims to "a / b", becomes "a \ b", splits into "a " and " b", and joins as "a\b".
    /// </summary>
    protected static string NormalizeRelativeGamePath(string value)
    {
        var normalized = (value ?? string.Empty).Trim().Replace('/', '\\');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // Any colon is rejected, which covers drive letters as well as names that contain one.
        if (Path.IsPathRooted(normalized) || normalized.Contains(':'))
        {
            return string.Empty;
        }

        var parts = normalized
            .Split(['\\'], StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0)
            .ToList();
        // A "." or ".." segment rejects the whole value instead of being resolved, so a result can
        // never climb out of the game directory.
        if (parts.Count == 0 || parts.Any(part => part == "." || part == ".."))
        {
            return string.Empty;
        }

        return string.Join('\\', parts);
    }

    protected TextBox AddTextField(string label, string accessibleName)
    {
        var textBox = new TextBox { Dock = DockStyle.Top, AccessibleName = accessibleName };
        // A GUID key marks this row as unnamed, so SetFieldOrder hands it out to names in the
        // order the rows were added.
        AddFieldControl(Guid.NewGuid().ToString("N"), label, textBox);
        _disableWhileChecking.Add(textBox);
        return textBox;
    }

    protected TextBox AddMultilineField(string label, string accessibleName)
    {
        var textBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, AccessibleName = accessibleName };
        AddFieldControl(Guid.NewGuid().ToString("N"), label, textBox);
        _disableWhileChecking.Add(textBox);
        return textBox;
    }

    protected void AddInfoLine(string text)
    {
        AddStandaloneControl(new Label
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 12)
        });
    }

    /// <summary>
    /// Lays the fields out in the given order. "package" and "entry" name their own rows; every
    /// other name takes the next field added without a key. Rows not named (info lines, extra
    /// fields) stay in front of the next named row, the package summary stays after the package.
    /// </summary>
    protected void SetFieldOrder(IReadOnlyList<string> order)
    {
        // Captures each row's controls and style before anything moves, because GetRow answers
        // change once SetRow runs.
        var rows = Enumerable.Range(0, _formLayout.RowCount)
            .Select(row => (Controls: _formLayout.Controls.Cast<Control>().Where(control => _formLayout.GetRow(control) == row).ToList(), Style: _formLayout.RowStyles[row]))
            .ToList();
        var unnamed = new Queue<Control>(_fieldControls.Where(pair => Guid.TryParse(pair.Key, out _)).Select(pair => pair.Value).OrderBy(_formLayout.GetRow));
        var rank = new Dictionary<int, int>();
        for (var index = 0; index < order.Count; index++)
        {
            // A name that is neither a known key nor matched by a remaining unnamed control is
            // skipped.
            var control = _fieldControls.TryGetValue(order[index], out var named) ? named : unnamed.Count > 0 ? unnamed.Dequeue() : null;
            if (control is not null)
            {
                // Rank is keyed by current row index; if the same control is named twice, the
                // later position wins.
                rank[_formLayout.GetRow(control)] = index;
            }
        }

        var groups = new List<(int Rank, List<int> Rows)>();
        var pending = new List<int>();
        for (var row = 0; row < rows.Count; row++)
        {
            if (rank.TryGetValue(row, out var position))
            {
                pending.Add(row);
                // A ranked row closes a group that also carries every unranked row collected since
                // the previous group.
                groups.Add((position, pending));
                pending = [];
            }
            else if (groups.Count > 0 && rows[row].Controls.Contains(_packageInfoLabel))
            {
                groups[groups.Count - 1].Rows.Add(row);
            }
            else
            {
                pending.Add(row);
            }
        }

        // Example: package row 0, entry row 1, summary row 2, one text field row 3, order
        // ["title","package","entry"]; ranks become {3:0, 0:1, 1:2}, groups (1,[0]), (2,[1,2]),
        // (0,[3]), giving the new order 3, 0, 1, 2. Unranked rows after the last ranked row stay
        // at the end.
        var newOrder = groups.OrderBy(group => group.Rank).SelectMany(group => group.Rows).Concat(pending).ToList();
        _formLayout.SuspendLayout();
        // Row styles are positional, so they are rebuilt in the new order alongside the SetRow
        // calls.
        _formLayout.RowStyles.Clear();
        for (var index = 0; index < newOrder.Count; index++)
        {
            foreach (var control in rows[newOrder[index]].Controls)
            {
                _formLayout.SetRow(control, index);
            }

            _formLayout.RowStyles.Add(rows[newOrder[index]].Style);
        }

        _formLayout.ResumeLayout();
    }

    /// <summary>
    /// Returns the first failing message in this order (inspection running, no path, extension, no
    /// executable) or null; the extension test looks only at the file name.
    /// </summary>
    protected string? ValidateArchiveSelection()
    {
        if (PackageCheckInProgress)
        {
            return "压缩包仍在检查中，请稍候。";
        }

        if (string.IsNullOrWhiteSpace(PackagePath))
        {
            return _platformPackage ? "请先选择平台更新包。" : "请先选择压缩包。";
        }

        if (!Path.GetExtension(PackagePath).Equals(".7z", StringComparison.OrdinalIgnoreCase))
        {
            return "仅支持 .7z 压缩包。";
        }

        if (!_platformPackage && string.IsNullOrWhiteSpace(SelectedEntryExecutable))
        {
            return "请选择主执行文件。";
        }

        return null;
    }

    /// <summary>
    /// Compares the inspected root folder with the trimmed expected name, ignoring case; platform
    /// packages always pass.
    /// </summary>
    protected string? ValidateGamePackageRootDirectory(string expectedRootDirectory)
    {
        if (_platformPackage)
        {
            return null;
        }

        if (_currentPackageReport is null || string.IsNullOrWhiteSpace(_currentPackageReport.RootDirectory))
        {
            return "压缩包检查结果无效，请重新选择压缩包。";
        }

        var normalizedExpectedRoot = expectedRootDirectory.Trim();
        if (string.IsNullOrWhiteSpace(normalizedExpectedRoot))
        {
            return "游戏名称不能为空。";
        }

        if (!string.Equals(_currentPackageReport.RootDirectory, normalizedExpectedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return $"压缩包根目录必须与游戏名称一致。当前游戏名称为“{normalizedExpectedRoot}”，压缩包根目录为“{_currentPackageReport.RootDirectory}”。";
        }

        return null;
    }

    /// <summary>
    /// The base returns null, so OK always succeeds unless a subclass overrides this.
    /// </summary>
    protected virtual string? ValidateDialogPayload()
    {
        return null;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Mono raises FormClosing as soon as the OK button sets DialogResult, before the Click
        // handler that reports the error, so invalid input is kept open here.
        if (DialogResult == DialogResult.OK && !string.IsNullOrWhiteSpace(ValidateDialogPayload()))
        {
            e.Cancel = true;
            return;
        }

        // While an inspection runs, user closes such as the title-bar button are refused, matching
        // the disabled Cancel button.
        if (PackageCheckInProgress && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            return;
        }

        // The prompt applies only to user closes that are not an OK result and only when the
        // signature changed; a No answer cancels the close.
        if (!_skipCloseConfirmation &&
            e.CloseReason == CloseReason.UserClosing &&
            DialogResult != DialogResult.OK &&
            HasModifiedInput() &&
            MessageBox.Show(this, "当前内容尚未提交，是否退出？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        base.OnFormClosing(e);
    }

    private async Task BrowseArchiveAsync()
    {
        // Ignores a second browse while an inspection is still running.
        if (PackageCheckInProgress)
        {
            return;
        }

        using var dialog = new OpenFileDialog
        {
            Title = "选择 7z 压缩包",
            Filter = "7z files (*.7z)|*.7z",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Resumes on the UI thread, because LoadArchiveAsync updates controls after each await.
        await LoadArchiveAsync(dialog.FileName).ConfigureAwait(true);
    }

    protected async Task LoadArchiveAsync(string archivePath)
    {
        // The path box is updated before inspection, so it still shows the chosen file if
        // inspection fails.
        _packagePathBox.Text = archivePath;
        _entryComboBox.Items.Clear();
        _currentPackageReport = null;
        _packageInfoLabel.Text = _platformPackage ? "正在检查平台更新包，请稍候…" : "正在检查压缩包，请稍候…";
        SetPackageCheckState(true);

        using var progressDialog = new ProgressDialog(_platformPackage ? "检查平台更新包" : "检查压缩包", "正在检查 7z 压缩包");
        progressDialog.Show(this);
        progressDialog.StartPulse(_platformPackage ? "正在验证平台更新包结构…" : "正在读取压缩包目录结构并验证格式…");

        try
        {
            // The inspector runs on a thread-pool thread while the pulsing progress dialog stays
            // responsive on the UI thread.
            var report = await Task.Run(() => _platformPackage ? _inspector.InspectPlatformClientPackage(archivePath) : _inspector.InspectUploadPackage(archivePath));
            _currentPackageReport = report;
            _entryComboBox.Items.Clear();
            _entryComboBox.Items.AddRange(report.Executables.ToArray());
            if (_entryComboBox.Items.Count > 0)
            {
                // The first executable in the report's order becomes the default choice.
                _entryComboBox.SelectedIndex = 0;
            }

            // When the report has a root folder the summary shows it in place of the directory
            // count.
            _packageInfoLabel.Text = string.IsNullOrWhiteSpace(report.RootDirectory)
                ? $"文件数：{report.FileCount}    目录数：{report.DirectoryCount}    EXE 数：{report.Executables.Count}"
                : $"根目录：{report.RootDirectory}    文件数：{report.FileCount}    EXE 数：{report.Executables.Count}";
        }
        catch (Exception ex)
        {
            // Any exception resets the report and list and shows its message, leaving the dialog
            // open for another choice.
            _currentPackageReport = null;
            _entryComboBox.Items.Clear();
            _packageInfoLabel.Text = _platformPackage ? "平台更新包检查失败，请重新选择。" : "压缩包检查失败，请重新选择。";
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on success and failure, so controls and buttons are always re-enabled.
            SetPackageCheckState(false);
            progressDialog.Close();
        }
    }

    /// <summary>
    /// Sets Enabled on every registered control unconditionally, so ending a check re-enables a
    /// control that a subclass had disabled on purpose.
    /// </summary>
    protected void SetPackageCheckState(bool active)
    {
        PackageCheckInProgress = active;
        foreach (var control in _disableWhileChecking)
        {
            control.Enabled = !active;
        }

        _okButton.Enabled = !active;
        _cancelButton.Enabled = !active;
    }

    /// <summary>
    /// Call after the fields hold their starting values, since the signature is a snapshot of the
    /// current text and states.
    /// </summary>
    protected void CaptureInitialInputState()
    {
        _initialInputState = BuildInputStateSignature();
    }

    protected void AddFieldControl(string key, string label, Control control)
    {
        var fieldLabel = new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = control is TextBox { Multiline: true } ? AnchorStyles.Top | AnchorStyles.Left : AnchorStyles.Left,
            Margin = new Padding(0, 3, 10, 12)
        };
        control.Margin = new Padding(0, 0, 0, 12);

        _formLayout.Controls.Add(fieldLabel, 0, _formLayout.RowCount);
        _formLayout.Controls.Add(control, 1, _formLayout.RowCount);
        // Multiline rows take a percentage share and stretch; the 100 is ignored for AutoSize
        // rows.
        _formLayout.RowStyles.Add(new RowStyle(control is TextBox { Multiline: true } ? SizeType.Percent : SizeType.AutoSize, 100f));
        // Reusing a key replaces the dictionary entry but leaves the earlier row in the grid.
        _fieldControls[key] = control;
        _formLayout.RowCount++;
    }

    protected void AddActionRow(string label, params Control[] controls)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            Dock = DockStyle.Top,
            Margin = Padding.Empty
        };
        foreach (var control in controls)
        {
            panel.Controls.Add(control);
            // Each button or control in the row is disabled during inspection, not just the panel
            // holding them.
            _disableWhileChecking.Add(control);
        }

        AddFieldControl(Guid.NewGuid().ToString("N"), label, panel);
    }

    protected CheckBox AddCheckBoxField(string label, string accessibleName)
    {
        var checkBox = new CheckBox
        {
            AutoSize = true,
            AccessibleName = accessibleName
        };
        AddFieldControl(Guid.NewGuid().ToString("N"), label, checkBox);
        _disableWhileChecking.Add(checkBox);
        return checkBox;
    }

    private void AddStandaloneControl(Control control)
    {
        // An empty label fills column 0 so the control lines up with field inputs; the row gets no
        // key and is not part of the signature.
        _formLayout.Controls.Add(new Label { AutoSize = true }, 0, _formLayout.RowCount);
        _formLayout.Controls.Add(control, 1, _formLayout.RowCount);
        _formLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _formLayout.RowCount++;
    }

    private void HandleOkButtonClick(object? sender, EventArgs e)
    {
        var validationError = ValidateDialogPayload();
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            _skipCloseConfirmation = false;
            // Resetting DialogResult keeps the form open after an invalid click; OnFormClosing
            // covers the case where closing starts before this handler runs.
            DialogResult = DialogResult.None;
            MessageBox.Show(this, validationError, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _skipCloseConfirmation = true;
    }

    private bool HasModifiedInput()
    {
        return !string.Equals(_initialInputState, BuildInputStateSignature(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Keys are sorted ordinally so the signature does not depend on insertion order. Example: the
    /// package row contributes "package", "control:" for its panel, "textbox:" plus the path, and
    /// "control:" plus the browse button caption.
    /// </summary>
    private string BuildInputStateSignature()
    {
        var parts = new List<string>();
        foreach (var pair in _fieldControls.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            parts.Add(pair.Key);
            AppendControlState(pair.Value, parts);
        }

        return string.Join("\n", parts);
    }

    private static void AppendControlState(Control control, List<string> parts)
    {
        switch (control)
        {
            case TextBox textBox:
                parts.Add($"textbox:{textBox.Text}");
                break;
            case ComboBox comboBox:
                // The combo box's displayed text is recorded, so changing to another item with the
                // same text does not count as a change.
                parts.Add($"combobox:{comboBox.Text}");
                break;
            case CheckBox checkBox:
                parts.Add($"checkbox:{checkBox.Checked}");
                break;
            default:
                parts.Add($"control:{control.Text}");
                break;
        }

        // Children are walked recursively, so panels such as the package selector or action rows
        // report the state of their inner controls.
        foreach (Control child in control.Controls)
        {
            AppendControlState(child, parts);
        }
    }
}
