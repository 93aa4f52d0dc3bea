using TorraVan.Client.WinForms.Helpers;
using TorraVan.Client.WinForms.Styling;

namespace TorraVan.Client.WinForms.Forms;

/// <summary>
/// Sign-in window. All work goes through the constructor callbacks; the buttons stay disabled while
/// one of them runs, and the controller reports errors itself.
/// </summary>
public sealed class LoginForm : Form
{
    private readonly Func<Task> _onExitAsync;
    private readonly Func<string, string, bool, bool, Task<bool>> _onLoginAsync;
    private readonly Func<Task> _onRegisterAsync;
    private readonly Func<Task> _onResetPasswordAsync;
    private readonly Action<bool, bool> _onPreferencesChanged;
    private readonly TextBox _usernameBox;
    private readonly TextBox _passwordBox;
    private readonly CheckBox _rememberBox;
    private readonly CheckBox _autoLoginBox;
    private readonly Button _loginButton;
    private readonly Button _registerButton;
    private readonly Button _resetButton;
    private readonly Button _exitButton;
    private bool _busy;
    private bool _syncingPreferences;

    public LoginForm(
        string lastUsername,
        bool rememberLogin,
        bool autoLogin,
        Func<Task> onExitAsync,
        Func<string, string, bool, bool, Task<bool>> onLoginAsync,
        Func<Task> onRegisterAsync,
        Func<Task> onResetPasswordAsync,
        Action<bool, bool> onPreferencesChanged)
    {
        _onExitAsync = onExitAsync;
        _onLoginAsync = onLoginAsync;
        _onRegisterAsync = onRegisterAsync;
        _onResetPasswordAsync = onResetPasswordAsync;
        _onPreferencesChanged = onPreferencesChanged;

        UiTheme.ApplyWindow(this, UiText.AppTitle("登录"));
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ClientSize = new Size(440, 420);

        var card = UiTheme.CreateCard(new Padding(28, 24, 28, 20));
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };
        host.Controls.Add(card);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 10, BackColor = UiTheme.Surface };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var titleLabel = new Label { Text = UiText.AppTitle(), AutoSize = true, Font = UiTheme.DefaultFont(16f, FontStyle.Bold), ForeColor = UiTheme.Primary, Margin = new Padding(0, 0, 0, 2) };
        var subtitleLabel = new Label { Text = "登录你的账号", AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 0, 0, 14) };

        _usernameBox = new TextBox();
        UiTheme.StyleInput(_usernameBox);
        _usernameBox.Text = lastUsername ?? string.Empty;
        _usernameBox.Dock = DockStyle.Fill;
        _usernameBox.AccessibleName = "用户名";

        _passwordBox = new TextBox();
        UiTheme.StyleInput(_passwordBox);
        _passwordBox.UseSystemPasswordChar = true;
        _passwordBox.Dock = DockStyle.Fill;
        _passwordBox.AccessibleName = "密码";

        // Auto login needs a remembered login, so the two boxes keep each other consistent.
        _rememberBox = new CheckBox { Text = "记住登录", AutoSize = true, Checked = rememberLogin || autoLogin, Margin = new Padding(0, 8, 16, 0) };
        _autoLoginBox = new CheckBox { Text = "自动登录", AutoSize = true, Checked = autoLogin, Margin = new Padding(0, 8, 0, 0) };
        _rememberBox.CheckedChanged += (_, _) => HandlePreferenceChanged(_rememberBox);
        _autoLoginBox.CheckedChanged += (_, _) => HandlePreferenceChanged(_autoLoginBox);
        var optionsPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, BackColor = UiTheme.Surface };
        optionsPanel.Controls.Add(_rememberBox);
        optionsPanel.Controls.Add(_autoLoginBox);

        _loginButton = new Button { Text = "登录", Dock = DockStyle.Fill, Height = 38, Margin = new Padding(0, 14, 0, 8), AccessibleName = "登录" };
        UiTheme.StyleButton(_loginButton, primary: true);
        _loginButton.Click += async (_, _) => await LoginAsync().ConfigureAwait(true);

        _registerButton = CreateLinkButton("注册账号");
        _resetButton = CreateLinkButton("忘记密码");
        _exitButton = CreateLinkButton("退出");
        _registerButton.Click += async (_, _) => await RunAsync(_onRegisterAsync).ConfigureAwait(true);
        _resetButton.Click += async (_, _) => await RunAsync(_onResetPasswordAsync).ConfigureAwait(true);
        _exitButton.Click += async (_, _) => await RunAsync(_onExitAsync).ConfigureAwait(true);
        var linksPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, BackColor = UiTheme.Surface };
        linksPanel.Controls.Add(_registerButton);
        linksPanel.Controls.Add(_resetButton);
        linksPanel.Controls.Add(_exitButton);

        layout.Controls.Add(titleLabel, 0, 0);
        layout.Controls.Add(subtitleLabel, 0, 1);
        layout.Controls.Add(new Label { Text = "用户名", AutoSize = true, Margin = new Padding(0, 0, 0, 4) }, 0, 2);
        layout.Controls.Add(_usernameBox, 0, 3);
        layout.Controls.Add(new Label { Text = "密码", AutoSize = true, Margin = new Padding(0, 10, 0, 4) }, 0, 4);
        layout.Controls.Add(_passwordBox, 0, 5);
        layout.Controls.Add(optionsPanel, 0, 6);
        layout.Controls.Add(_loginButton, 0, 7);
        layout.Controls.Add(linksPanel, 0, 8);
        for (var row = 0; row < 9; row++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        card.Controls.Add(layout);
        Controls.Add(host);
        AcceptButton = _loginButton;
        Shown += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_usernameBox.Text))
            {
                _usernameBox.Focus();
            }
            else
            {
                _passwordBox.Focus();
            }
        };
    }

    private async Task LoginAsync()
    {
        var username = _usernameBox.Text.Trim();
        if (_busy)
        {
            return;
        }

        if (username.Length == 0 || _passwordBox.Text.Length == 0)
        {
            MessageBox.Show(this, "请输入用户名和密码。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            (username.Length == 0 ? _usernameBox : _passwordBox).Focus();
            return;
        }

        var success = false;
        await RunAsync(async () => success = await _onLoginAsync(username, _passwordBox.Text, _rememberBox.Checked, _autoLoginBox.Checked).ConfigureAwait(true)).ConfigureAwait(true);
        if (!success && !IsDisposed)
        {
            _passwordBox.Focus();
            _passwordBox.SelectAll();
        }
    }

    private async Task RunAsync(Func<Task> action)
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            await action().ConfigureAwait(true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        if (IsDisposed)
        {
            return;
        }

        _loginButton.Enabled = !busy;
        _registerButton.Enabled = !busy;
        _resetButton.Enabled = !busy;
        _exitButton.Enabled = !busy;
        _loginButton.Text = busy ? "正在处理…" : "登录";
        UseWaitCursor = busy;
    }

    private void HandlePreferenceChanged(CheckBox source)
    {
        if (_syncingPreferences)
        {
            return;
        }

        _syncingPreferences = true;
        if (source == _autoLoginBox && _autoLoginBox.Checked)
        {
            _rememberBox.Checked = true;
        }
        else if (source == _rememberBox && !_rememberBox.Checked)
        {
            _autoLoginBox.Checked = false;
        }

        _syncingPreferences = false;
        _onPreferencesChanged(_rememberBox.Checked, _autoLoginBox.Checked);
    }

    private static Button CreateLinkButton(string text)
    {
        var button = new Button { Text = text, AutoSize = true, AccessibleName = text, Margin = new Padding(0, 0, 8, 0) };
        UiTheme.StyleButton(button);
        button.FlatAppearance.BorderSize = 0;
        button.ForeColor = UiTheme.Primary;
        button.Font = UiTheme.DefaultFont(9f);
        return button;
    }
}
