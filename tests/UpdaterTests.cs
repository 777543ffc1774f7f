/// <summary>
/// Runs the installed updater under mono twice in verify-only mode: with the installer's real hash
/// it must exit 0 and log success, and with another hash it must exit 20 and write a failure
/// record.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly Sandbox sandbox = new Sandbox();

    /// <summary>
    /// Disposing the test disposes its own Sandbox.
    /// </summary>
    public void Dispose() => sandbox.Dispose();

    [Fact]
    public void VerifyOnlyAcceptsTheMatchingHashAndRecordsAWrongOne()
    {
        string install = Path.Combine(sandbox.Home, "install");
        sandbox.Install(install, "b1", "1.0.0");
        string updater = Path.Combine(install, "BrideMexUpdater.exe");
        string installer = Path.Combine(sandbox.Home, "BrideMexSetup.exe");
        File.WriteAllText(installer, "installer");
        // SHA-256 of the text "installer".
        string sha = "9c0d294c05fc1d88d698034609bb81c0c69196327594e4c69d2915c80fd9850c";
        // The updater's log and failure records are read from this folder under the sandbox's data
        // directory.
        string stateDir = Path.Combine(sandbox.Data, "LocalCommander");

        Assert.Equal(0, sandbox.Exit(sandbox.Start("mono", updater, "--installer", installer, "--expected-sha", sha, "--build-id", "b2", "--verify-only")));
        // The log line shows only the first 12 hex characters of the hash.
        Assert.Contains("Verified update installer build=b2 sha256=" + sha.Substring(0, 12), File.ReadAllText(Path.Combine(stateDir, "logs", "updater.log")));

        Assert.Equal(20, sandbox.Exit(sandbox.Start("mono", updater, "--installer", installer, "--expected-sha", new string('0', 64), "--build-id", "b3", "--verify-only")));
        // The failure record's file name and its buildId field both come from the --build-id
        // argument, b3 here.
        Assert.Contains("\"buildId\":\"b3\"", File.ReadAllText(Path.Combine(stateDir, "update-failures", "b3.json")));
    }
}
