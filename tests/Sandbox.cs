/*
 * Gives each test its own temporary HOME, whose .local/share folder serves as LocalApplicationData
 * for the programs under test. Start launches each program with HOME and XDG_DATA_HOME pointed
 * there and gathers the stdout and stderr lines of all of them into one list, which StartGateway
 * and Code search. StartPairedLauncherAsync chains Install, StartGateway, PairAsync and Launcher.
 * Processes finds this sandbox's processes by scanning /proc command lines for the HOME path, so
 * the class assumes Linux with bash, mono and dotnet available.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A test's own HOME, with the installs, programs and gateway stand-in that it starts there. Dispose
/// ends every process that it started or whose command line names that HOME, with its tree, and
/// removes the HOME.
/// </summary>
public sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Four levels up from the test binaries' folder, which is the repository root that the stubs
    /// and BrideMexPair paths below hang from.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
    /// <summary>
    /// The GUID makes the path unique, and that uniqueness is what lets Processes and Dispose tell
    /// this test's processes from any others.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "bridemex-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This must match the --port value that StartGateway passes.
    /// </summary>
    public readonly string GatewayUrl = "http://localhost:18790";
    /// <summary>
    /// Filled from reader threads, so every access locks the list itself.
    /// </summary>
    private readonly List<string> output = new List<string>();
    private readonly List<Process> started = new List<Process>();

    public string Data => Path.Combine(Home, ".local", "share");
    public string State => Path.Combine(Data, "BrideMex");
    public string InstallDir => Path.Combine(Data, "Programs", "LocalCommander");

    public Process Start(string file, params string[] arguments)
    {
        // Redirecting both streams is required for the Begin...ReadLine calls below.
        ProcessStartInfo start = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        start.Environment["HOME"] = Home;
        start.Environment["XDG_DATA_HOME"] = Data;
        // The programs run as the same user as the tests: one DPAPI key and one certificate store.
        start.Environment["XDG_CONFIG_HOME"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        Process process = Process.Start(start)!;
        started.Add(process);
        // All processes write into one list. A null Data value, sent when a stream ends, is stored
        // as "".
        DataReceivedEventHandler keep = (_, line) => { lock (output) output.Add(line.Data ?? ""); };
        process.OutputDataReceived += keep;
        process.ErrorDataReceived += keep;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public int Exit(Process process)
    {
        // Fails the test after 90 seconds instead of hanging, and ExitCode is read only once the
        // process has exited.
        Assert.True(WaitFor(() => process.HasExited, 90), "The process did not exit.");
        return process.ExitCode;
    }

    public void Install(string dir, string buildId, string version)
    {
        Assert.Equal(0, Exit(Start("bash", Path.Combine(Root, "stubs", "install"), dir, buildId, version)));
    }

    /// <summary>
    /// Running under mono puts the install path, and so HOME, on the command line, which lets
    /// Processes see the launcher.
    /// </summary>
    public Process Launcher() => Start("mono", Path.Combine(InstallDir, "LocalCommanderLauncher.exe"));

    public void StartGateway(params string[] more)
    {
        // Extra options, such as "--release DIR", are appended after the fixed ones.
        Start("dotnet", new[] { Path.Combine(Root, "stubs", "Gateway", "bin", "Debug", "net10.0", "Gateway.dll"), "--state", Path.Combine(Home, "gateway"), "--port", "18790", "--tls-port", "18791" }.Concat(more).ToArray());
        // The gateway prints this line only after the server has started.
        Assert.True(WaitFor(() => Printed("Gateway stand-in on").Any(), 60), "The gateway stand-in did not start.");
    }

    /// <summary>
    /// Takes the last code printed, because the gateway prints a new one after each pairing. Last
    /// throws if none has been printed yet.
    /// </summary>
    public string Code() => Printed("Pairing code: ").Last().Substring("Pairing code: ".Length);

    /// <summary>
    /// Writes the same two files that PairForm writes, without using the form.
    /// </summary>
    public async Task PairAsync()
    {
        using HttpClient http = new HttpClient();
        string request = JsonSerializer.Serialize(new { code = Code(), deviceName = "test" });
        using HttpResponseMessage response = await http.PostAsync(GatewayUrl + "/device/pair", new StringContent(request, Encoding.UTF8, "application/json"));
        using JsonDocument paired = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Directory.CreateDirectory(State);
        File.WriteAllText(Path.Combine(State, "settings.json"), JsonSerializer.Serialize(new { gatewayUrl = GatewayUrl, deviceId = paired.RootElement.GetProperty("deviceId").GetString(), deviceName = "test" }));
        byte[] token = Encoding.UTF8.GetBytes(paired.RootElement.GetProperty("token").GetString()!);
        File.WriteAllBytes(Path.Combine(State, "device-token.bin"), ProtectedData.Protect(token, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>Installs b1, starts the gateway stand-in, pairs through it and starts the launcher.</summary>
    public async Task<Process> StartPairedLauncherAsync()
    {
        Install(InstallDir, "b1", "1.0.0");
        StartGateway();
        await PairAsync();
        return Launcher();
    }

    public string Log(string name)
    {
        // A missing log reads as "", so WaitFor conditions simply stay false until the file
        // appears.
        string path = Path.Combine(State, "logs", name);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public bool WaitFor(Func<bool> condition, int seconds)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // The condition is checked at least once even with zero seconds, then every 250 ms.
            if (DateTime.UtcNow > deadline) return false;
            Thread.Sleep(250);
        }
        return true;
    }

    /// <summary>The processes whose command line names this HOME and the given text.</summary>
    public List<int> Processes(string text = "")
    {
        List<int> found = new List<int>();
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            try
            {
                // The cmdline file holds NUL-separated arguments, and Contains matches across
                // them. The test process itself is excluded so Dispose never kills it. A process
                // that exits mid-scan throws here and is skipped.
                if (int.TryParse(Path.GetFileName(dir), out int pid) && pid != Environment.ProcessId &&
                    File.ReadAllText(Path.Combine(dir, "cmdline")) is string command && command.Contains(Home) && command.Contains(text))
                {
                    found.Add(pid);
                }
            }
            catch
            {
            }
        }
        return found;
    }

    public void Dispose()
    {
        // Three passes catch processes that appear while earlier ones are being killed.
        for (int pass = 0; pass < 3; pass++)
        {
            foreach (int pid in Processes().Concat(started.Where(process => !process.HasExited).Select(process => process.Id)))
            {
                try
                {
                    using Process process = Process.GetProcessById(pid);
                    // Kill(true) ends the whole tree, and each wait is capped at 5 seconds.
                    process.Kill(true);
                    process.WaitForExit(5000);
                }
                catch
                {
                }
            }
        }
        try { Directory.Delete(Home, true); } catch { }
    }

    private IEnumerable<string> Printed(string prefix)
    {
        // The filtered copy is made inside the lock, so callers never enumerate the live list.
        lock (output) return output.Where(line => line.StartsWith(prefix, StringComparison.Ordinal)).ToList();
    }
}
