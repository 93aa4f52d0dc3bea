/*
 * Uploads one user's session twice through ClientLogUploadCoordinator, expecting 2 each time, so
 * each upload sends the session's whole entry set rather than only new entries. It then opens
 * AdminDashboardForm as the admin on a WinForms synchronization context and pumps messages until
 * the statistics label appears. Finally it opens the client-log list, selects this user's batch
 * and checks its detail text for user, IP and entry, warning and error counts.
 */
using System.Windows.Forms;
using TorraVan.Client.Core.Logging;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.Logging;
using TorraVan.Client.WinForms.Forms;
using TorraVan.Client.WinForms.Tasks;
using Xunit;

namespace TorraVan.Client.Tests;

/// <summary>
/// The log upload job: the personal center's 上传日志 sends the run's entries through
/// ClientLogUploadCoordinator, and the admin dashboard (统计与日志) lists the batch.
/// </summary>
[Collection("platform")]
public sealed class LogUploadJobTests
{
    private readonly PlatformServerFixture _server;

    public LogUploadJobTests(PlatformServerFixture server) => _server = server;

    [Fact]
    public void UploadedLogs_AreListedOnTheDashboard_WithUserSourceCounts()
    {
        // The random suffix keeps the user unique on the shared server and lets the list item be
        // found by name.
        var name = "lg" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var user = _server.UserAsync(name).GetAwaiter().GetResult().Api;
        var logService = new ClientLogService("winforms");
        logService.Info("auth.login.succeeded", "用户登录成功。", new Dictionary<string, object?> { ["username"] = name });
        logService.Warning("library.sync.failed", "sync failed for " + name);
        var coordinator = new ClientLogUploadCoordinator();
        Assert.Equal(2, coordinator.UploadCurrentSessionAsync(user, logService).GetAwaiter().GetResult());
        Assert.Equal(2, coordinator.UploadCurrentSessionAsync(user, logService).GetAwaiter().GetResult());

        var (admin, auth) = _server.UserAsync(PlatformServerFixture.AdminName).GetAwaiter().GetResult();
        var previous = SynchronizationContext.Current;
        // Under this context the form's awaited continuations post back to this thread, where
        // PumpUntil's DoEvents runs them. The previous context is put back in finally.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using var form = new AdminDashboardForm(admin, auth.User, new UploadPackageInspector(), new PlatformClientPackageBuilder(), new TaskProgressManager(null!, action => action(), () => { }, _ => { }));
            form.Show();
            // This is a snapshot taken once after Show, so the lookups below see only controls
            // that existed at that point.
            var controls = All(form).ToList();
            PumpUntil(() => controls.OfType<Label>().Any(label => label.Text.Contains("客户端日志总数")));
            controls.OfType<Button>().Single(button => button.Text == "查看客户端日志").PerformClick();
            var list = controls.OfType<ListBox>().Single();
            var detail = controls.OfType<TextBox>().Single();
            // If no item names the user, FindIndex gives -1. That clears the selection and makes
            // the detail checks fail.
            list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(item => item.Contains("用户：" + name));
            foreach (var expected in new[] { "用户：" + name, "IP：127.0.0.1", "条目数：2", "警告数：1", "错误数：0" })
            {
                Assert.Contains(expected, detail.Text);
            }
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private static IEnumerable<Control> All(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    /// <summary>
    /// Polls every 20 ms for up to 20 s, processing queued window messages between checks, and
    /// fails the test on timeout.
    /// </summary>
    private static void PumpUntil(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "the dashboard did not show it in time");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
