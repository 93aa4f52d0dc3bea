using System.Net;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Transfers;
using Xunit;

namespace TorraVan.Client.Tests;

public sealed class ApiClientTests
{
    [Fact]
    public void ExtractErrorMessage_ReadsDetailTextOrFieldErrorsOrFallsBackToBody()
    {
        string Extract(string body) => ApiClient.ExtractErrorMessage(new ApiException(HttpStatusCode.BadRequest, body));

        Assert.Equal("用户名已存在", Extract("{\"detail\":\"用户名已存在\"}"));
        Assert.Equal("email: field required" + Environment.NewLine + "too short",
            Extract("{\"detail\":[{\"loc\":[\"body\",\"email\"],\"msg\":\"field required\"},{\"loc\":[],\"msg\":\"too short\"},{\"loc\":[\"x\"]}]}"));
        Assert.Equal("<html>bad gateway</html>", Extract("<html>bad gateway</html>"));
        Assert.Equal("{\"detail\":\"  \"}", Extract("{\"detail\":\"  \"}"));
    }

    [Fact]
    public async Task Unauthorized_RefreshesOnceAndRetriesWithNewToken_ButNeverTwice()
    {
        var acceptedToken = "Bearer new-token";
        using var server = new LocalHttpServer(context => context.Request.Headers["Authorization"] == acceptedToken
            ? LocalHttpServer.JsonAsync(context.Response, new { id = 5, username = "玩家", can_upload = true })
            : LocalHttpServer.JsonAsync(context.Response, new { detail = "令牌已过期" }, 401));
        using var api = new ApiClient(server.BaseUrl);
        api.SetAccessToken("old-token");
        var refreshCalls = 0;
        api.SetAccessTokenRefreshHandler(_ =>
        {
            refreshCalls++;
            api.SetAccessToken("new-token");
            return Task.FromResult(true);
        });

        var me = await api.GetMeAsync();

        Assert.Equal(("玩家", true, 1), (me.Username, me.CanUpload, refreshCalls));
        Assert.Equal(new[] { "Bearer old-token", "Bearer new-token" }, server.Log.Select(line => line.Split(new[] { " auth=", " range=" }, StringSplitOptions.None)[1]));

        // A refresh that does not help surfaces the second 401 instead of looping.
        acceptedToken = "none";
        var error = await Assert.ThrowsAsync<ApiException>(() => api.GetMeAsync());
        Assert.Equal((HttpStatusCode.Unauthorized, "令牌已过期", 2), (error.StatusCode, ApiClient.ExtractErrorMessage(error), refreshCalls));

        // Login never triggers the refresh handler.
        await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("u", "p", "tests"));
        Assert.Equal(2, refreshCalls);
    }

    [Fact]
    public async Task ResumableDownload_AppendsFromPartialFileWithRange_AndRestartsWhenServerIgnoresIt()
    {
        var content = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
        var honourRange = true;
        using var server = new LocalHttpServer(async context =>
        {
            var range = context.Request.Headers["Range"];
            var start = honourRange && range is not null ? int.Parse(range.Substring(6).TrimEnd('-')) : 0;
            if (start > 0)
            {
                context.Response.AddHeader("Content-Range", $"bytes {start}-{content.Length - 1}/{content.Length}");
            }

            await LocalHttpServer.SendAsync(context.Response, start > 0 ? 206 : 200, content.Skip(start).ToArray());
        });
        using var api = new ApiClient(server.BaseUrl);
        using var temp = new TempDirectory();
        var target = temp.WriteFile(content.Take(100_000).ToArray(), "game.7z");
        var reports = new List<DownloadProgressInfo>();

        await new ResumableDownloadService().DownloadToFileAsync((offset, ct) => api.StreamGameDownloadAsync(3, offset, ct), target, content.Length, reports.Add);

        Assert.Equal(content, File.ReadAllBytes(target));
        Assert.Contains("range=bytes=100000-", server.Log.Last());
        Assert.Equal((100_000L, 100), (reports.First().DownloadedBytes, reports.Last().Percent));

        // A 200 answer to a Range request rewrites the file from the start instead of appending.
        honourRange = false;
        File.WriteAllBytes(target, new byte[50_000]);
        await new ResumableDownloadService().DownloadToFileAsync((offset, ct) => api.StreamGameDownloadAsync(3, offset, ct), target, content.Length, null);
        Assert.Equal(content, File.ReadAllBytes(target));
    }
}
