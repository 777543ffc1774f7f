/*
 * Verifies a downloaded installer against an expected SHA-256 and, unless only verification is
 * requested, installs it with rollback protection. It waits for the launcher to exit, stops
 * processes running from the install directory, moves that directory aside as a snapshot and runs
 * the installer silently. Success needs a zero exit code, a matching build id in release.json and
 * a healthy local endpoint; the snapshot and failure record are then removed, and the installer
 * and updater files are queued for deletion. Any later failure deletes the new install, moves the
 * snapshot back, restarts the launcher and writes a per-build failure JSON; the process exits with
 * code 20.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

Dictionary<string, string?> options = ParseArguments(args);
string? stateDir = Environment.GetEnvironmentVariable("LOCALCOMMANDER_STATE_DIR")?.Trim();
if (string.IsNullOrWhiteSpace(stateDir))
{
    stateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LocalCommander");
}
string logsDir = Path.Combine(stateDir, "logs");
string logPath = Path.Combine(logsDir, "updater.log");
string failureDir = Path.Combine(stateDir, "update-failures");
string rollbackRoot = Path.Combine(stateDir, "rollback");
// These folders are created before the try block, so Log and RecordFailure can write even when
// argument validation throws.
Directory.CreateDirectory(logsDir);
Directory.CreateDirectory(failureDir);
Directory.CreateDirectory(rollbackRoot);
// Set only once the old install has been moved; the inner catch restores only when it is true, and
// it is cleared after the snapshot is deleted or moved back.
bool rollbackCreated = false;
string? rollbackDir = null;
// Stays empty if RequireOption throws, so a missing argument writes no failure file.
string buildIdForFailure = "";

try
{
    string installer = Path.GetFullPath(RequireOption("--installer"));
    // Lowercased so it compares with HashFile's lowercase hex; non-hex text that passes the length
    // check makes Convert.FromHexString throw, which the outer catch reports.
    string expectedSha = RequireOption("--expected-sha").Trim().ToLowerInvariant();
    string buildId = options.GetValueOrDefault("--build-id")?.Trim() ?? "";
    buildIdForFailure = buildId;
    bool verifyOnly = options.ContainsKey("--verify-only");
    // A missing or unparseable pid becomes 0, which makes WaitForLauncherExitAsync return at once.
    int launcherPid = int.TryParse(options.GetValueOrDefault("--launcher-pid"), out int parsedPid) ? parsedPid : 0;
    string? installDir = options.GetValueOrDefault("--install-dir")?.Trim();
    if (string.IsNullOrWhiteSpace(installDir))
    {
        installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "LocalCommander");
    }
    installDir = Path.GetFullPath(installDir);

    if (!File.Exists(installer))
    {
        throw new FileNotFoundException("Downloaded installer is missing.", installer);
    }
    if (expectedSha.Length != 64)
    {
        throw new InvalidDataException("Expected SHA-256 is invalid.");
    }

    string actualSha = HashFile(installer);
    // Compares the 32 decoded bytes in fixed time rather than comparing the hex strings.
    if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actualSha), Convert.FromHexString(expectedSha)))
    {
        throw new InvalidDataException("Installer SHA-256 does not match the authenticated release manifest.");
    }
    Log("Verified update installer build=" + buildId + " sha256=" + actualSha.Substring(0, Math.Min(12, actualSha.Length)) + "...");
    if (verifyOnly)
    {
        Environment.ExitCode = 0;
        return;
    }

    // A timeout here throws before any snapshot exists, so only the outer catch runs and nothing
    // is restored.
    await WaitForLauncherExitAsync(launcherPid, TimeSpan.FromSeconds(45));
    await Task.Delay(750);
    StopProcessesInDirectory(installDir);
    if (Directory.Exists(installDir))
    {
        string previousBuild = SafeFileName(ReadInstalledBuildId(installDir) ?? "unknown");
        // The previous build id is stripped to safe characters, so "1.2 beta" gives a folder name
        // starting "1.2beta-"; the millisecond UTC stamp keeps repeated attempts apart.
        rollbackDir = Path.Combine(rollbackRoot, previousBuild + "-" + DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfffZ"));
        // Clears any folder already at this name so the move does not fail on an existing
        // destination.
        DeleteDirectoryWithRetry(rollbackDir);
        Directory.Move(installDir, rollbackDir);
        rollbackCreated = true;
        Log("Created rollback snapshot build=" + previousBuild + " path=" + rollbackDir);
    }

    try
    {
        var startInfo = new ProcessStartInfo(installer)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(installer) ?? stateDir,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("/S");
        startInfo.ArgumentList.Add("/AUTOUPDATE");
        using Process install = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start the LocalCommander installer.");
        await install.WaitForExitAsync();
        if (install.ExitCode != 0)
        {
            throw new InvalidOperationException("LocalCommander silent update failed with exit code " + install.ExitCode + ".");
        }
        // With no --build-id this check always passes; otherwise release.json must hold exactly
        // the expected id.
        if (!InstalledBuildMatches(installDir, buildId))
        {
            throw new InvalidDataException("Update installer finished, but installed build identity does not match the expected release.");
        }

        StartLauncher(installDir);
        Log("Started launcher after silent installer for build=" + buildId);
        if (!await WaitForHealthyAsync(TimeSpan.FromSeconds(75)))
        {
            throw new InvalidOperationException("Updated LocalCommander did not return healthy within 75 seconds.");
        }

        if (rollbackCreated && rollbackDir != null)
        {
            DeleteDirectoryWithRetry(rollbackDir);
            rollbackCreated = false;
        }
        ClearFailure(buildId);
        Log("Update completed successfully build=" + buildId + " health=ok");
        ScheduleCleanup(Environment.ProcessPath ?? "", installer);
        Environment.ExitCode = 0;
    }
    catch (Exception updateException)
    {
        Log("Update failed after rollback snapshot: " + updateException.Message);
        RecordFailure(buildId, updateException);
        // Restores only when a snapshot was taken; if deleting or moving fails here, the exception
        // leaves this catch and the outer handler logs it.
        if (rollbackCreated && rollbackDir != null)
        {
            StopProcessesInDirectory(installDir);
            DeleteDirectoryWithRetry(installDir);
            Directory.Move(rollbackDir, installDir);
            rollbackCreated = false;
            Log("Rollback restored previous installation.");
            if (File.Exists(Path.Combine(installDir, "LocalCommanderLauncher.exe")))
            {
                StartLauncher(installDir);
                bool healthy = await WaitForHealthyAsync(TimeSpan.FromSeconds(60));
                Log("Rollback health=" + (healthy ? "ok" : "failed"));
            }
            else
            {
                Log("Rollback restored previous installation; launcher file is not present in this test/legacy install.");
            }
        }
        // Rethrown so the outer handler logs the full exception and sets exit code 20; it writes
        // the failure file again for the same build.
        throw;
    }
}
catch (Exception exception)
{
    if (!string.IsNullOrWhiteSpace(buildIdForFailure))
    {
        RecordFailure(buildIdForFailure, exception);
    }
    Log("Update failed: " + exception);
    Environment.ExitCode = 20;
}

void Log(string message)
{
    try
    {
        // Errors are swallowed so a locked or missing log never changes the update's outcome.
        File.AppendAllText(logPath, DateTimeOffset.UtcNow.ToString("O") + " " + message + Environment.NewLine);
    }
    catch
    {
    }
}

string RequireOption(string name)
{
    if (!options.TryGetValue(name, out string? value) || string.IsNullOrWhiteSpace(value))
    {
        throw new ArgumentException("Missing required argument: " + name);
    }
    return value;
}

string FailurePath(string buildId)
{
    // The id is sanitized first, so "a/b" maps to "ab.json"; ids that differ only in stripped
    // characters share one file.
    return Path.Combine(failureDir, SafeFileName(buildId) + ".json");
}

void RecordFailure(string buildId, Exception error)
{
    if (string.IsNullOrWhiteSpace(buildId))
    {
        return;
    }
    try
    {
        string json = JsonSerializer.Serialize(new
        {
            buildId,
            failedAt = DateTimeOffset.UtcNow.ToString("O"),
            error = error.Message
        });
        File.WriteAllText(FailurePath(buildId), json);
    }
    catch
    {
    }
}

void ClearFailure(string buildId)
{
    try
    {
        string path = FailurePath(buildId);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
    catch
    {
    }
}

static string SafeFileName(string? value)
{
    // Keeps only letters, digits, '-', '.' and '_'; an input made only of other characters yields
    // an empty string.
    return new string((value ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_').ToArray()).Trim();
}

static string HashFile(string file)
{
    using FileStream stream = File.OpenRead(file);
    // Produces 64 lowercase hex characters to match the normalized expected hash.
    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
}

static string? ReadInstalledBuildId(string installDir)
{
    string releasePath = Path.Combine(installDir, "release.json");
    if (!File.Exists(releasePath))
    {
        return null;
    }
    try
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(releasePath));
        // A missing property gives null; a non-string value makes GetString throw, and the catch
        // also turns that into null.
        return document.RootElement.TryGetProperty("buildId", out JsonElement buildId) ? buildId.GetString() : null;
    }
    catch
    {
        return null;
    }
}

static bool InstalledBuildMatches(string installDir, string expectedBuildId)
{
    if (string.IsNullOrWhiteSpace(expectedBuildId))
    {
        return true;
    }
    // Ordinal, so case must match; a missing or unreadable release.json gives null and fails.
    return string.Equals(ReadInstalledBuildId(installDir), expectedBuildId, StringComparison.Ordinal);
}

static async Task WaitForLauncherExitAsync(int pid, TimeSpan timeout)
{
    if (pid <= 0)
    {
        return;
    }
    try
    {
        using Process process = Process.GetProcessById(pid);
        using var cts = new CancellationTokenSource(timeout);
        await process.WaitForExitAsync(cts.Token);
    }
    catch (ArgumentException)
    {
    }
    catch (OperationCanceledException)
    {
        throw new TimeoutException("Launcher did not exit before update timeout.");
    }
}

static void StopProcessesInDirectory(string directory)
{
    // The trailing separator stops a directory such as "App" from matching processes under a
    // sibling such as "AppData".
    string prefix = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    foreach (Process process in Process.GetProcesses())
    {
        try
        {
            if (process.Id == Environment.ProcessId)
            {
                continue;
            }
            // MainModule can throw for processes this one may not inspect; the catch skips those.
            string? fileName = process.MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                continue;
            }
            if (!Path.GetFullPath(fileName).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Kills the whole process tree, then waits up to five seconds for it to end.
            process.Kill(true);
            process.WaitForExit(5000);
        }
        catch
        {
        }
        finally
        {
            process.Dispose();
        }
    }
}

static void DeleteDirectoryWithRetry(string path)
{
    if (!Directory.Exists(path))
    {
        return;
    }
    // Up to six attempts with waits of 500, 1000, 1500, 2000 and 2500 ms; the filter is false on
    // the last attempt, so its exception reaches the caller.
    for (int attempt = 0; attempt < 6; attempt++)
    {
        try
        {
            Directory.Delete(path, true);
            return;
        }
        catch when (attempt < 5)
        {
            Thread.Sleep(500 * (attempt + 1));
        }
    }
}

static void StartLauncher(string installDir)
{
    string launcherPath = Path.Combine(installDir, "LocalCommanderLauncher.exe");
    if (!File.Exists(launcherPath))
    {
        return;
    }
    // Started through the shell and not awaited; readiness is checked separately by
    // WaitForHealthyAsync.
    Process.Start(new ProcessStartInfo(launcherPath) { UseShellExecute = true });
}

static async Task<bool> WaitForHealthyAsync(TimeSpan timeout)
{
    // Each request is capped at three seconds and polls repeat a second apart, so a request begun
    // just before the deadline can run past it.
    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
    DateTimeOffset deadline = DateTimeOffset.UtcNow + timeout;
    while (DateTimeOffset.UtcNow < deadline)
    {
        try
        {
            // Sends a JSON-RPC tools/list call; the service counts as healthy only on a success
            // status with a body containing "tools".
            using var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:18765/mcp");
            request.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
            request.Content = new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\",\"params\":{}}", Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.SendAsync(request);
            if (response.IsSuccessStatusCode &&
                (await response.Content.ReadAsStringAsync()).Contains("\"tools\"", StringComparison.Ordinal))
            {
                return true;
            }
        }
        catch
        {
        }
        await Task.Delay(1000);
    }
    return false;
}

static void ScheduleCleanup(string updaterPath, string installerPath)
{
    try
    {
        // Quotes or percent signs would break the quoting or trigger variable expansion in the cmd
        // command line, so cleanup is skipped.
        if (updaterPath.IndexOfAny(new[] { '"', '%' }) >= 0 || installerPath.IndexOfAny(new[] { '"', '%' }) >= 0)
        {
            return;
        }
        var startInfo = new ProcessStartInfo("cmd.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        startInfo.ArgumentList.Add("/d");
        startInfo.ArgumentList.Add("/c");
        // The ping sends three echoes, giving about two seconds for this process to exit before
        // its own executable is deleted; '&' runs each step even if the previous one fails.
        startInfo.ArgumentList.Add("ping 127.0.0.1 -n 3 >nul & del /f /q \"" + installerPath + "\" >nul 2>&1 & del /f /q \"" + updaterPath + "\" >nul 2>&1");
        Process.Start(startInfo);
    }
    catch
    {
    }
}

static Dictionary<string, string?> ParseArguments(string[] values)
{
    // Keys are case-insensitive, and a repeated option keeps its last value.
    var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
    for (int index = 0; index < values.Length; index++)
    {
        string value = values[index];
        if (!value.StartsWith("--", StringComparison.Ordinal))
        {
            continue;
        }
        // Only --verify-only is a bare flag; every other option takes the next argument even if it
        // starts with "--", and an option at the end gets null, which RequireOption rejects.
        if (value.Equals("--verify-only", StringComparison.OrdinalIgnoreCase))
        {
            result[value] = "true";
        }
        else
        {
            result[value] = index + 1 < values.Length ? values[++index] : null;
        }
    }
    return result;
}
