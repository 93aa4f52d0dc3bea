/*
 * Drives the developer and admin flows through the client's ApiClient calls and WinForms dialogs
 * against the shared platform server fixture. Every user, title and category name carries a
 * per-test random tag, so tests on the same server never see each other's data. The upload tests
 * build real 7z packages in a temp folder with SevenZipService. They check them with
 * UploadPackageInspector, upload them in chunks, then submit and review them. The dialog tests
 * show forms and pump the message loop, so their layout and modal behaviour are real.
 */
using System.Drawing;
using System.Windows.Forms;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.WinForms.Dialogs;
using Xunit;

namespace TorraVan.Client.Tests;

/// <summary>
/// The developer and administrator jobs against the platform stand-in: upload permission, the upload
/// dialog, submission review and the admin center lists, joined as the client's forms join them.
/// </summary>
[Collection("platform")]
public sealed class AdminJobsTests : IDisposable
{
    private readonly PlatformServerFixture _server;
    private readonly TempDirectory _temp = new();
    /// <summary>
    /// Eight hex digits of a GUID make this instance's names unique on the shared server.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 8);

    public AdminJobsTests(PlatformServerFixture server) => _server = server;

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task UploadPermission_TheAdminSeesTheRequest_ARejectionReachesTheUserWithTheComment()
    {
        var admin = (await _server.UserAsync(PlatformServerFixture.AdminName)).Api;
        var user = (await _server.UserAsync("pa" + _tag)).Api;
        var request = await user.RequestUploadPermissionAsync("Pa" + _tag, "my own small game");
        // The admin's pending list must hold this request with the summary the user sent.
        Assert.Contains(await admin.AdminListPendingUploadPermissionsAsync(), item => item.Id == request.Id && item.Summary == "my own small game");

        await admin.AdminReviewUploadPermissionAsync(request.Id, false, "more detail please");
        // The user is new, so exactly one request exists and its status and comment reflect the
        // rejection.
        var mine = Assert.Single(await user.ListMyUploadPermissionsAsync());
        Assert.Equal(("rejected", "more detail please"), (mine.Status, mine.ReviewComment));
    }

    [Fact]
    public void UploadDialog_ShowsEveryFieldInOrder_KeepsRefusedInputOpen_AndThePackageCheckRefusesEmptyOrLooseFolders()
    {
        var inspector = new UploadPackageInspector();
        using (var dialog = new GameUploadDialog(inspector))
        {
            dialog.Show();
            // Showing the form and pumping messages lets it lay out its controls before their
            // positions are read.
            Application.DoEvents();
            var tops = new[] { "游戏名称", "版本", "介绍", "游戏存档文件/目录", "压缩包", "主执行文件", "备注" }
                .Select(name => dialog.PointToClient(Find(dialog, name).PointToScreen(Point.Empty)).Y).ToList();
            Assert.Equal(tops.OrderBy(top => top), tops);
            // The description and notes boxes are taller than 40 pixels, so they are multi-line.
            Assert.True(Find(dialog, "介绍").Height > 40 && Find(dialog, "备注").Height > 40);
        }

        using (var modal = new GameUploadDialog(inspector))
        {
            var openAfterRefusedOk = false;
            using var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (_, _) =>
            {
                // Tag starts as null, so it marks the first tick. That tick presses OK on an empty
                // form.
                if (modal.Tag is null)
                {
                    modal.Tag = "ok clicked";
                    modal.DialogResult = DialogResult.OK;
                    return;
                }

                timer.Stop();
                // On the second tick the dialog must still be visible, because the empty form's OK
                // was refused. Cancel then ends the modal loop.
                openAfterRefusedOk = modal.Visible;
                modal.DialogResult = DialogResult.Cancel;
            };
            // The timer starts only once the dialog is shown, since ShowDialog blocks until the
            // dialog closes.
            modal.Shown += (_, _) => timer.Start();
            Assert.Equal(DialogResult.Cancel, modal.ShowDialog());
            Assert.True(openAfterRefusedOk);
            // The reason given for refusing the empty form is the missing game name.
            Assert.Equal("请填写游戏名称。", modal.ValidatePayload());
        }

        Directory.CreateDirectory(_temp.Combine("empty", "Empty"));
        new SevenZipService().CreateArchive(_temp.Combine("empty.7z"), _temp.Combine("empty"), new[] { "Empty" });
        // The archive holds only an empty folder, so the inspector throws the "no game files"
        // message.
        Assert.Equal("压缩包中没有任何游戏文件。", Assert.Throws<InvalidOperationException>(() => inspector.InspectUploadPackage(_temp.Combine("empty.7z"))).Message);
        _temp.WriteFile(new byte[] { 1 }, "loose", "game.exe");
        new SevenZipService().CreateArchive(_temp.Combine("loose.7z"), _temp.Combine("loose"), new[] { "game.exe" });
        // The archive holds one file at its root and no top-level folder, so the structure is
        // refused.
        Assert.StartsWith("压缩包结构无效", Assert.Throws<InvalidOperationException>(() => inspector.InspectUploadPackage(_temp.Combine("loose.7z"))).Message);
    }

    private static Control Find(Control root, string accessibleName)
        => root.Controls.Cast<Control>().Select(child => child.AccessibleName == accessibleName ? child : Find(child, accessibleName)).FirstOrDefault(found => found is not null)!;

    [Fact]
    public async Task Review_RejectionReachesTheDeveloperWithTheReason_AndItsRowStaysOnItsRecord()
    {
        var admin = (await _server.UserAsync(PlatformServerFixture.AdminName)).Api;
        var (developer, me) = await _server.UserAsync("rv" + _tag);
        // Granting upload permission lets this user submit a game.
        await admin.AdminUpdateUserAsync(me.User.Id, new { canUpload = true });
        var title = "Rv" + _tag;
        _temp.WriteFile(new byte[] { 77, 90, 1, 2 }, "src", title, "bin", "game.exe");
        new SevenZipService().CreateArchive(_temp.Combine("rv.7z"), _temp.Combine("src"), new[] { title });
        // The package holds one folder named after the title, and the inspector reports that
        // folder as the root.
        Assert.Equal(title, new UploadPackageInspector().InspectUploadPackage(_temp.Combine("rv.7z")).RootDirectory);
        // The chunked upload returns a manifest, which the submission then carries.
        var manifest = await new ChunkedContentUploadService().UploadPackageContentAsync(developer, _temp.Combine("rv.7z"));
        await developer.SubmitGameAsync(title, "1.0.0.0", "A game to be refused.", "bin\\game.exe", "", false, manifest, null);
        // Matching by title picks this test's submission out of every pending one.
        var pending = (await admin.AdminListPendingSubmissionsAsync()).Single(item => item.Title == title);

        await admin.AdminReviewSubmissionAsync(pending.Id, false, null, "level two is empty");
        var record = Assert.Single(await developer.ListMySubmissionsAsync());
        Assert.Equal(("rejected", "level two is empty"), (record.Status, record.ReviewComment));
        // A rejected submission cannot be turned into an update.
        Assert.False(SubmissionUpdater.CanCreateUpdate(record));

        // A later submission comes after it, so the rows 我的投稿 already shows stay on their records.
        await developer.SubmitGameAsync(title + "b", "1.0.0.0", "A second game.", "bin\\game.exe", "", false, manifest, null);
        // Submissions are listed in creation order, so the rejected one stays first.
        Assert.Equal(new[] { title, title + "b" }, (await developer.ListMySubmissionsAsync()).Select(item => item.Title));
    }

    [Fact]
    public void UserEdit_AStoredUploadLimitAboveTheSpinnersRangeOpens_ShownAtItsTop()
    {
        using var dialog = new UserEditDialog(new UserProfile { Username = "big", UploadLimitPerHour = 20000, DownloadLimitBytesPerHour = 1L << 31 });
        // A stored limit of 20000 is above the spinner's range, yet the dialog opens and the
        // payload carries 9999, the spinner's top. The download limit 1L << 31 is 2147483648, one
        // past int.MaxValue.
        Assert.Contains("uploadLimitPerHour = 9999", dialog.BuildApiPayload().ToString());
    }

    [Fact]
    public async Task AdminCenter_UserRoleLimitsPasswordAndDeletion_AndCategoriesChangeOnTheServer()
    {
        var admin = (await _server.UserAsync(PlatformServerFixture.AdminName)).Api;
        var user = (await _server.UserAsync("ac" + _tag)).Auth.User;
        // The payload keys are those UserEditDialog.BuildApiPayload sends.
        var edited = await admin.AdminUpdateUserAsync(user.Id, new { username = user.Username, canUpload = true, uploadLimitPerHour = 7, downloadLimitBytesPerHour = 1L << 31 });
        // 2147483648 comes back unchanged, so the server keeps the download limit as a long.
        Assert.Equal((true, 7, 1L << 31), (edited.CanUpload, edited.UploadLimitPerHour, edited.DownloadLimitBytesPerHour));

        await admin.AdminSetUserPasswordAsync(user.Id, "Changed123!");
        using (var relogin = new ApiClient(_server.BaseUrl))
        {
            // A fresh client logs in with the password the admin set and gets the same user id.
            Assert.Equal(user.Id, (await relogin.LoginAsync(user.Username, "Changed123!", "tests")).User.Id);
        }

        await admin.AdminPromoteUserAsync(user.Id);
        Assert.Equal("admin", (await admin.AdminListUsersAsync()).Single(item => item.Id == user.Id).Role);
        await admin.AdminDemoteUserAsync(user.Id);
        // Promoting and then demoting are each checked through the admin user list.
        Assert.Equal("user", (await admin.AdminListUsersAsync()).Single(item => item.Id == user.Id).Role);
        await admin.AdminDeleteUserAsync(user.Id);
        Assert.DoesNotContain(await admin.AdminListUsersAsync(), item => item.Id == user.Id);

        var category = await admin.AdminCreateCategoryAsync("Cat" + _tag);
        await admin.AdminUpdateCategoryAsync(category.Id, "Renamed" + _tag);
        // The rename is checked through the public category list. The deletion below is checked
        // through the admin list.
        Assert.Contains(await admin.GetCategoriesAsync(), item => item.Id == category.Id && item.Name == "Renamed" + _tag);
        await admin.AdminDeleteCategoryAsync(category.Id);
        Assert.DoesNotContain(await admin.AdminListCategoriesAsync(), item => item.Id == category.Id);
    }
}
