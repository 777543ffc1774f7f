/*
 * End-to-end tests that run the installed launcher under mono in a fresh Sandbox per test. They
 * judge it only by its log files under the state's logs folder and by the processes whose command
 * lines name the sandbox HOME. The cases are a healthy start with pruning of update folders and a
 * restart of the children, exit through the tray menu, a missing or unreadable credential, and an
 * incomplete runtime.
 */
using System.Diagnostics;

public sealed class LauncherTests : IDisposable
{
    private readonly Sandbox sandbox = new Sandbox();

    public void Dispose() => sandbox.Dispose();

    [Fact]
    public async Task PairedLauncherRunsMcpAndRelayAndRestartsThem()
    {
        // b0 is backdated eight days and b1 is fresh. The assertions below expect only b0 to be
        // deleted, so the launcher's age cutoff lies between zero and eight days.
        DirectoryInfo oldUpdate = Directory.CreateDirectory(Path.Combine(sandbox.State, "updates", "b0"));
        oldUpdate.LastWriteTimeUtc = DateTime.UtcNow.AddDays(-8);
        DirectoryInfo recentUpdate = Directory.CreateDirectory(Path.Combine(sandbox.State, "updates", "b1"));
        await sandbox.StartPairedLauncherAsync();

        // The log text doubles as the failure message, so a timeout shows what the launcher did
        // get through.
        Assert.True(sandbox.WaitFor(() => sandbox.Log("launcher.log").Contains("relay Local MCP offers 1 tools."), 90), sandbox.Log("launcher.log"));
        Assert.Contains("MCP and relay are online.", sandbox.Log("launcher.log"));
        // Exactly one server and one relay run under this HOME, with no duplicates.
        Assert.Single(sandbox.Processes("server.js"));
        int relay = Assert.Single(sandbox.Processes("public-relay-agent.mjs"));
        Assert.False(Directory.Exists(oldUpdate.FullName));
        Assert.True(Directory.Exists(recentUpdate.FullName));

        // Either child exiting restarts both.
        Process.GetProcessById(relay).Kill();
        // Lines are counted because a second "online" line is the only sign that the pair came
        // back after the kill.
        Assert.True(sandbox.WaitFor(() => sandbox.Log("launcher.log").Split('\n').Count(line => line.Contains("MCP and relay are online.")) == 2, 60), sandbox.Log("launcher.log"));
        // serverExit=running shows the server was still alive when the relay's death was handled,
        // and the Single below shows it was replaced rather than left running beside the new one.
        Assert.Contains("A runtime child exited; serverExit=running", sandbox.Log("launcher.log"));
        Assert.Single(sandbox.Processes("server.js"));
    }

    [Fact]
    public async Task TrayExitEndsTheLauncherWithItsChildren()
    {
        // A system tray at the top left of the screen holds the launcher's icon.
        sandbox.Start("trayer", "--edge", "top", "--align", "left", "--widthtype", "request", "--height", "32");
        Process launcher = await sandbox.StartPairedLauncherAsync();
        Assert.True(sandbox.WaitFor(() => sandbox.Log("launcher.log").Contains("MCP and relay are online."), 90), sandbox.Log("launcher.log"));

        // A right click opens the tray menu, where Up selects its last item, Exit.
        sandbox.Exit(sandbox.Start("xdotool", "mousemove", "12", "14", "click", "3", "sleep", "1", "key", "Up", "Return"));
        sandbox.Exit(launcher);
        // Matching "runtime" finds any child started from the install's runtime folder, so none of
        // them may outlive the launcher.
        Assert.Empty(sandbox.Processes("runtime"));
    }

    [Fact]
    public void UnpairedOrUnreadableCredentialOpensPairingAndExits()
    {
        sandbox.Install(sandbox.InstallDir, "b1", "1.0.0");
        Directory.CreateDirectory(Path.Combine(sandbox.State, "logs"));
        // The log is filled exactly to the 5,000,000-byte limit, so the first line logged tips it
        // over.
        File.WriteAllText(Path.Combine(sandbox.State, "logs", "launcher.log"), new string('x', 5_000_000));
        // A device id is present but there is no device-token.bin, which the launcher treats as
        // unpaired.
        File.WriteAllText(Path.Combine(sandbox.State, "settings.json"), "{\"gatewayUrl\":\"http://localhost:18790\",\"deviceId\":\"d1\"}");

        sandbox.Exit(sandbox.Launcher());
        // The line that took the log past 5,000,000 bytes moved it over launcher.previous.log.
        Assert.EndsWith("Device is not paired; opening pairing UI." + Environment.NewLine, sandbox.Log("launcher.previous.log"));
        // The pairing program the launcher opened keeps running, and Dispose ends it.
        Assert.True(sandbox.WaitFor(() => sandbox.Processes("BrideMexPair.exe").Any(), 30));

        // Three bytes that are not DPAPI output, so decryption fails.
        File.WriteAllBytes(Path.Combine(sandbox.State, "device-token.bin"), new byte[] { 1, 2, 3 });
        sandbox.Exit(sandbox.Launcher());
        Assert.Contains("Could not read pairing credential", sandbox.Log("launcher.log"));
        Assert.Empty(sandbox.Processes("server.js"));
    }

    [Fact]
    public void IncompleteRuntimeIsLoggedAndTheLauncherExits()
    {
        sandbox.Install(sandbox.InstallDir, "b1", "1.0.0");
        // Removing just the relay script is enough to make the runtime check fail.
        File.Delete(Path.Combine(sandbox.InstallDir, "runtime", "app", "scripts", "public-relay-agent.mjs"));
        Directory.CreateDirectory(sandbox.State);
        File.WriteAllText(Path.Combine(sandbox.State, "settings.json"), "{}");
        // With these two files present, the launcher reports the missing script, as asserted
        // below.
        File.WriteAllText(Path.Combine(sandbox.State, "device-token.bin"), "");

        sandbox.Exit(sandbox.Launcher());
        Assert.Contains("Runtime is incomplete.", sandbox.Log("launcher.log"));
        Assert.Empty(sandbox.Processes("server.js"));
    }
}
