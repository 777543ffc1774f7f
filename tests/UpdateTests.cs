/*
 * Installs b1 as the current build, lays out b2 as a release the gateway offers over HTTPS, trusts
 * the gateway's certificate for this user with cert-sync, pairs, and starts the launcher, then
 * watches updater.log for the outcome. The healthy case expects b2 installed, MCP answering on
 * port 18765 and the rollback folder empty. The unhealthy case strips b2's runtime and expects a
 * return to b1 plus a quarantine record that stops a second download.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public sealed class UpdateTests : IDisposable
{
    private readonly Sandbox sandbox = new Sandbox();

    public void Dispose() => sandbox.Dispose();

    [Fact]
    public async Task OfferedBuildInstallsAndComesUpHealthy()
    {
        await OfferB2AndStartB1Async(healthy: true);
        // 120 seconds covers download, install and the new build coming up.
        Assert.True(sandbox.WaitFor(() => sandbox.Log("updater.log").Contains("Update completed successfully build=b2"), 120), sandbox.Log("updater.log"));

        // The install folder's release.json names the build that is actually installed.
        Assert.Equal("b2", InstalledBuildId());
        using HttpClient http = new HttpClient();
        using HttpResponseMessage response = await http.PostAsync("http://127.0.0.1:18765/mcp", new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}", Encoding.UTF8, "application/json"));
        Assert.Contains("\"tools\"", await response.Content.ReadAsStringAsync());
        // GetFileSystemEntries throws when the folder is missing, so this requires the rollback
        // folder to exist and be empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(sandbox.State, "rollback")));
    }

    [Fact]
    public async Task UnhealthyBuildIsRolledBackAndQuarantined()
    {
        await OfferB2AndStartB1Async(healthy: false);
        // The longer wait allows for a failed start followed by a rollback.
        Assert.True(sandbox.WaitFor(() => sandbox.Log("updater.log").Contains("Update failed: "), 240), sandbox.Log("updater.log"));

        Assert.Contains("Rollback restored previous installation.", sandbox.Log("updater.log"));
        Assert.Equal("b1", InstalledBuildId());
        Assert.True(File.Exists(Path.Combine(sandbox.State, "update-failures", "b2.json")));
        // The launcher that the rollback started skips the build and downloads nothing.
        Assert.True(sandbox.WaitFor(() => sandbox.Log("launcher.log").Contains("Auto-update skipped: build is quarantined after a previous failed install target=b2"), 60), sandbox.Log("launcher.log"));
        // A single match across the log shows the restarted launcher did not announce b2 again.
        Assert.Single(Regex.Matches(sandbox.Log("launcher.log"), "Update available"));
    }

    private async Task OfferB2AndStartB1Async(bool healthy)
    {
        sandbox.Install(sandbox.InstallDir, "b1", "1.0.0");
        string release = Path.Combine(sandbox.Home, "release");
        sandbox.Install(release, "b2", "1.1.0");
        if (!healthy)
        {
            // Without its runtime folder, b2 installs but cannot come up healthy.
            Directory.Delete(Path.Combine(release, "runtime"), true);
        }
        sandbox.StartGateway("--release", release);
        // This must run after StartGateway, because the gateway writes a fresh certificate each
        // time it starts, and the HTTPS download needs that certificate trusted.
        Assert.Equal(0, sandbox.Exit(sandbox.Start("cert-sync", "--user", Path.Combine(sandbox.Home, "gateway", "cert.pem"))));
        await sandbox.PairAsync();
        // The launcher's Process is not kept; Dispose finds it through HOME.
        sandbox.Launcher();
    }

    private string? InstalledBuildId()
    {
        using JsonDocument release = JsonDocument.Parse(File.ReadAllText(Path.Combine(sandbox.InstallDir, "release.json")));
        return release.RootElement.GetProperty("buildId").GetString();
    }
}
