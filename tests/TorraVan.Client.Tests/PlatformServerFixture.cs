/*
 * Launches the PlatformServer build as a child dotnet process, once per test collection. It runs
 * on a free loopback port with a fresh temp data folder, and the admin credentials are passed on
 * the command line. Its stdout and stderr lines go into one locked list, which MailCode searches,
 * and the constructor blocks until the categories endpoint answers. UserAsync signs users up with
 * mailed codes and logs them in. Dispose disposes every client handed out, kills the process and
 * removes the data folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using Xunit;

namespace TorraVan.Client.Tests;

/// <summary>
/// Starts the platform server stand-in (stubs/PlatformServer, built with the solution) once for the
/// tests of the "platform" collection, on a free loopback port with its own data folder, and reads
/// the e-mail codes that it prints.
/// </summary>
public sealed class PlatformServerFixture : IDisposable
{
    public const string AdminName = "admin";
    public const string AdminPassword = "Admin123!";
    public const string Password = "Passw0rd!";
    private readonly Process _process;
    private readonly List<string> _output = new();
    private readonly List<ApiClient> _clients = new();

    public PlatformServerFixture()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test binaries' folder until a folder holds the solution file.
        while (!File.Exists(Path.Combine(root, "TorraVan.Client.sln")))
        {
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        // Takes the first PlatformServer.dll found under any build output folder; the index throws
        // if none has been built.
        var serverDll = Directory.GetFiles(Path.Combine(root, "stubs", "PlatformServer", "bin"), "PlatformServer.dll", SearchOption.AllDirectories)[0];
        var port = FreePort();
        DataDirectory = Path.Combine(Path.GetTempPath(), "tv-test-server-" + Guid.NewGuid().ToString("N"));
        BaseUrl = $"http://127.0.0.1:{port}/api/v1";
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{serverDll}\" --urls http://127.0.0.1:{port} --data \"{DataDirectory}\" --admin {AdminName}:{AdminPassword}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Handlers run on thread-pool threads while MailCode reads the list, hence the lock; a
        // null Data marks the end of a stream.
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) { lock (_output) { _output.Add(e.Data); } } };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) { lock (_output) { _output.Add(e.Data); } } };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                if (http.GetAsync(BaseUrl + "/categories").GetAwaiter().GetResult().IsSuccessStatusCode)
                {
                    break;
                }
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
            }

            // Connection failures above are swallowed only while time remains and the process
            // runs, and a non-success status just falls through to here. Past the deadline or
            // after exit, the collected output goes into the exception.
            if (DateTime.UtcNow >= deadline || _process.HasExited)
            {
                throw new InvalidOperationException("platform server stand-in did not start: " + string.Join("\n", _output));
            }

            Thread.Sleep(200);
        }
    }

    public string BaseUrl { get; }

    public string DataDirectory { get; }

    /// <summary>The newest e-mail code the server printed for this address, waiting up to 5 s for one (other than "differentFrom").</summary>
    public string MailCode(string email, string? differentFrom = null)
    {
        // Makes up to 51 checks 100 ms apart, about 5 s in all. The newest matching line wins, and
        // the first run of 4 to 8 digits after its first colon is the code. A code equal to
        // differentFrom counts as not yet arrived, so a caller can wait for a resent one. On the
        // last attempt whatever was found is returned, possibly null.
        for (var attempt = 0; ; attempt++)
        {
            lock (_output)
            {
                var line = _output.LastOrDefault(text => text.StartsWith("[mail] to " + email + ":", StringComparison.Ordinal));
                var code = line is null ? null : Regex.Match(line.Substring(line.IndexOf(':')), @"\d{4,8}").Value;
                if ((code is not null && code != differentFrom) || attempt == 50)
                {
                    return code!;
                }
            }

            Thread.Sleep(100);
        }
    }

    /// <summary>Signs "name" up (unless it is the admin) and logs in; the client carries the access token and is disposed with the fixture.</summary>
    public async Task<(ApiClient Api, AuthPayload Auth)> UserAsync(string name, string password = Password)
    {
        var api = new ApiClient(BaseUrl);
        lock (_clients)
        {
            _clients.Add(api);
        }

        // The admin already exists from the launch arguments, so it skips registration and logs in
        // with the admin password.
        if (name == AdminName)
        {
            password = AdminPassword;
        }
        else
        {
            var email = name + "@example.com";
            await api.SendRegisterEmailCodeAsync(name, email, password);
            await api.RegisterAsync(name, email, password, MailCode(email));
        }

        var auth = await api.LoginAsync(name, password, "tests");
        api.SetAccessToken(auth.AccessToken);
        return (api, auth);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _clients.ForEach(client => client.Dispose());
        try
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // is ignored.
            _process.Kill();
            _process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
        }

        try
        {
            Directory.Delete(DataDirectory, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>
/// xUnit builds one PlatformServerFixture for all classes in the platform collection and does not
/// run those classes in parallel with each other.
/// </summary>
[CollectionDefinition("platform")]
public sealed class PlatformCollection : ICollectionFixture<PlatformServerFixture>
{
}
