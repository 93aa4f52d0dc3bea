/*
 * Shows a developer's profile (name, published game count, signature, gender) in a read-only text
 * box, with buttons to view their publications, toggle following and close. Both actions are async
 * callbacks supplied by the caller. The follow callback returns an updated profile, which
 * ApplyProfile re-renders, and the dialog keeps that latest profile in _profile so the next toggle
 * sends the current following state. Escape closes the dialog from anywhere, including from inside
 * the text box.
 */
using TorraVan.Client.Core.Models;

namespace TorraVan.Client.WinForms.Dialogs;

public sealed class DeveloperProfileDialog : Form
{
    private readonly TextBox _detailBox;
    private readonly Button _publicationsButton;
    private readonly Button _followButton;
    /// <summary>
    /// Replaced on every ApplyProfile call, so it always holds the most recently shown profile
    /// rather than the one passed to the constructor.
    /// </summary>
    private DeveloperProfileSummary _profile;

    public DeveloperProfileDialog(
        DeveloperProfileSummary profile,
        bool showFollowButton,
        Func<Task> onViewPublicationsAsync,
        Func<bool, Task<DeveloperFollowToggleResult>> onToggleFollowAsync)
    {
        _profile = profile;
        Text = $"{profile.Username} 的主页";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 360);
        MinimumSize = new Size(560, 360);
        // Lets the form's KeyDown handler see Escape before the focused control does.
        KeyPreview = true;

        var shell = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _detailBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            TabStop = true,
            AccessibleName = "开发者详情"
        };

        var buttonFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Dock = DockStyle.Top
        };

        _publicationsButton = new Button
        {
            Text = "查看 TA 的发布",
            AutoSize = true,
            AccessibleName = "查看 TA 的发布"
        };

        _followButton = new Button
        {
            Text = profile.IsFollowing ? "取消关注开发者" : "关注开发者",
            AutoSize = true,
            Visible = showFollowButton,
            AccessibleName = showFollowButton ? (profile.IsFollowing ? "取消关注开发者" : "关注开发者") : string.Empty,
            Margin = new Padding(8, 0, 0, 0)
        };

        var closeButton = new Button
        {
            Text = "关闭",
            AutoSize = true,
            DialogResult = DialogResult.Cancel,
            AccessibleName = "关闭",
            Margin = new Padding(8, 0, 0, 0)
        };

        _publicationsButton.Click += async (_, _) =>
        {
            // Disabling the button for the duration of the await blocks repeated clicks while the
            // callback runs. The finally block re-enables it even if the callback throws.
            _publicationsButton.Enabled = false;
            try
            {
                await onViewPublicationsAsync();
            }
            finally
            {
                _publicationsButton.Enabled = true;
                // Focus is posted through BeginInvoke so it runs after the current message has
                // been processed, returning keyboard focus to the button once the callback
                // finishes.
                BeginInvoke(new Action(() => _publicationsButton.Focus()));
            }
        };

        _followButton.Click += async (_, _) =>
        {
            _followButton.Enabled = false;
            try
            {
                // Passes whether the developer is currently followed. The callback decides the
                // action, and its returned profile becomes the new state, for example flipping
                // IsFollowing from false to true.
                var result = await onToggleFollowAsync(_profile.IsFollowing);
                ApplyProfile(result.Profile);
                // A confirmation box appears only when the result carries a non-blank message, so
                // a silent toggle just updates the text.
                if (!string.IsNullOrWhiteSpace(result.Message))
                {
                    MessageBox.Show(result.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            finally
            {
                _followButton.Enabled = true;
                BeginInvoke(new Action(() => _followButton.Focus()));
            }
        };

        buttonFlow.Controls.Add(_publicationsButton);
        buttonFlow.Controls.Add(_followButton);
        buttonFlow.Controls.Add(closeButton);

        layout.Controls.Add(_detailBox, 0, 0);
        layout.Controls.Add(buttonFlow, 0, 1);
        shell.Controls.Add(layout);
        Controls.Add(shell);

        CancelButton = closeButton;
        // Fills the text box and button labels before the form is shown, using the same path later
        // toggles take.
        ApplyProfile(profile);

        KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.KeyCode != Keys.Escape)
            {
                return;
            }

            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            Close();
        };

        // The multiline text box gets its own Escape handler that closes the form the same way, so
        // Escape works while the text box holds focus.
        _detailBox.KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.KeyCode != Keys.Escape)
            {
                return;
            }

            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            Close();
        };

        // Starts with focus in the details box so screen readers land on the profile text first.
        Shown += (_, _) => _detailBox.Focus();
    }

    public void FocusPublicationsButton()
    {
        // Skips the focus call once the button has been disposed, for example after the dialog has
        // closed.
        if (!_publicationsButton.IsDisposed)
        {
            _publicationsButton.Focus();
        }
    }

    /// <summary>
    /// Builds four lines joined by newlines. For example, a PublishedGameCount of 3 renders as the
    /// published-games line ending in "3 个", and a blank signature shows the "not filled in"
    /// placeholder.
    /// </summary>
    private void ApplyProfile(DeveloperProfileSummary profile)
    {
        _profile = profile;
        Text = $"{profile.Username} 的主页";
        _detailBox.Text = string.Join(Environment.NewLine, new[]
        {
            profile.Username,
            $"已发布游戏：{profile.PublishedGameCount} 个",
            $"个性签名：{(string.IsNullOrWhiteSpace(profile.Signature) ? "未填写" : profile.Signature)}",
            $"性别：{FriendlyGender(profile.Gender)}"
        });

        if (_followButton.Visible)
        {
            _followButton.Text = profile.IsFollowing ? "取消关注开发者" : "关注开发者";
            _followButton.AccessibleName = _followButton.Text;
        }
    }

    /// <summary>
    /// Maps only the exact lowercase values male, female and other. Anything else, including null
    /// or "Male", falls to the "private" label.
    /// </summary>
    private static string FriendlyGender(string gender)
    {
        return gender switch
        {
            "male" => "男",
            "female" => "女",
            "other" => "其他",
            _ => "保密"
        };
    }
}
