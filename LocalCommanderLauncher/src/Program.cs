/*
 * Supervises a local Node-based MCP server and a relay agent on Windows, and keeps the install
 * current through an external updater. Main allows one instance per session, checks the pairing
 * files and the runtime files, and may hand off to the updater before it starts a tray thread and
 * a restart loop. Each pass of the loop starts the server, polls it until it answers HTTP, then
 * starts the relay, and waits for either child to exit or for a periodic timer that triggers an
 * update check. The local functions share the paths, settings, token and log lock captured in
 * Main. The static helpers fetch the release manifest, compare versions, and download and verify
 * the installer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Read from settings.json with case-insensitive names; Main rejects a blank GatewayUrl or
/// DeviceId, and DeviceName keeps the machine name when the JSON omits it.
/// </summary>
internal sealed class Settings
{
  public string GatewayUrl { get; init; } = "";
  public string DeviceId { get; init; } = "";
  public string DeviceName { get; init; } = Environment.MachineName;
}

/// <summary>
/// Identity of the installed build, read from release.json next to the executable; BuildId, Version
/// and BuiltAt are sent as query parameters and compared with the remote manifest.
/// </summary>
internal sealed record LocalRelease(
  string BuildId,
  string Version,
  string Channel,
  string Platform,
  string BuiltAt,
  string Commit,
  string SpecificationVersion
);

/// <summary>
/// Manifest returned by the gateway: Url, Sha256 and Bytes drive the download checks, and
/// UpdateAvailable is consulted only when neither the versions nor the build times decide.
/// </summary>
internal sealed record RemoteRelease(
  bool UpdateAvailable,
  string Reason,
  string BuildId,
  string Version,
  string Channel,
  string Platform,
  string BuiltAt,
  string Url,
  string Sha256,
  long Bytes
);

internal static class Program
{
  private static async Task Main(string[] args)
  {
    // A named mutex in the Local namespace allows one launcher per user session; a second instance
    // returns at once without logging anything.
    using var mutex = new Mutex(true, @"Local\BrideMexLauncher", out var created);
    if (!created) return;

    var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    var runtimeDir = Path.Combine(installDir, "runtime");
    var appDir = Path.Combine(runtimeDir, "app");
    var nodeExe = Path.Combine(runtimeDir, "node.exe");
    var pythonExe = Path.Combine(runtimeDir, "python", "python.exe");
    var serverScript = Path.Combine(appDir, "dist", "src", "server.js");
    var relayScript = Path.Combine(appDir, "scripts", "public-relay-agent.mjs");
    var updaterExe = Path.Combine(installDir, "BrideMexUpdater.exe");
    var releaseInfoPath = Path.Combine(installDir, "release.json");
    var stateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrideMex");
    var settingsPath = Path.Combine(stateDir, "settings.json");
    var tokenPath = Path.Combine(stateDir, "device-token.bin");
    var logDir = Path.Combine(stateDir, "logs");
    var logPath = Path.Combine(logDir, "launcher.log");
    var logLock = new object();
    var updatesDir = Path.Combine(stateDir, "updates");
    var updateFailuresDir = Path.Combine(stateDir, "update-failures");
    var localMcpUrl = "http://127.0.0.1:18765/mcp";
    // A parsable value is clamped to 5..1440 minutes, so 2 becomes 5 and 5000 becomes 1440; a
    // missing or non-numeric value gives 360.
    var updateCheckMinutes = int.TryParse(Environment.GetEnvironmentVariable("BRIDEMEX_UPDATE_INTERVAL_MINUTES"), out var parsedUpdateCheckMinutes)
      ? Math.Clamp(parsedUpdateCheckMinutes, 5, 24 * 60)
      : 360;

    // These folders must exist before Log writes into logDir and before updates are staged or
    // quarantine markers are checked.
    Directory.CreateDirectory(stateDir);
    Directory.CreateDirectory(logDir);
    Directory.CreateDirectory(updatesDir);
    Directory.CreateDirectory(updateFailuresDir);
    NativeJob.Initialize();

    // Without both the settings file and the token file the device counts as unpaired, so the
    // pairing app is opened and the runtime is never started.
    if (!File.Exists(settingsPath) || !File.Exists(tokenPath))
    {
      Log("Device is not paired; opening pairing UI.");
      LaunchPairingUi();
      return;
    }

    // node.exe and both scripts are required; the bundled Python is optional and is only checked
    // in StartRuntime.
    if (!File.Exists(nodeExe) || !File.Exists(serverScript) || !File.Exists(relayScript))
    {
      Log("Runtime is incomplete.");
      return;
    }

    Settings settings;
    string token;

    try
    {
      settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
      var protectedBytes = File.ReadAllBytes(tokenPath);
      // DPAPI with CurrentUser scope decrypts the token, so a token file taken from another user
      // account fails here and goes to the catch.
      token = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
      // The null check is kept despite the '!' above, because Deserialize returns null for a
      // JSON "null" document.
      if (settings is null || string.IsNullOrWhiteSpace(settings.GatewayUrl) || string.IsNullOrWhiteSpace(settings.DeviceId) || string.IsNullOrWhiteSpace(token))
        throw new InvalidDataException("Incomplete pairing settings.");
    }
    catch (Exception error)
    {
      // Any read, parse, decrypt or validation failure is handled the same way as missing pairing.
      Log($"Could not read pairing credential: {error.Message}");
      LaunchPairingUi();
      return;
    }

    // Update folders older than a week are removed before the startup check can create a new one.
    CleanupUpdateWorkspaces();
    Log($"BrideMex launcher started for {settings.DeviceName}.");
    // If the startup check launches the updater, Main returns before any child process or tray
    // icon exists; the updater is given this process id.
    if (await TryAutoUpdateAsync(settings, token, "startup")) return;
    // The tray runs on its own background thread, so the supervisor loop below continues without
    // waiting for it.
    StartSystemTray(settings, token);

    // Each pass starts both children, waits, kills both in finally, and pauses 3 seconds before
    // the next pass.
    while (true)
    {
      Process? server = null;
      Process? relay = null;
      try
      {
        server = StartRuntime(serverScript, relay: false);
        // The relay starts only after the server answers on localMcpUrl, which the relay also
        // receives in its environment; a server that never becomes ready goes to the catch and the
        // loop retries.
        if (!await WaitForMcpAsync(server)) throw new InvalidOperationException("Local MCP did not become ready.");
        relay = StartRuntime(relayScript, relay: true);
        Log("MCP and relay are online.");

        // The exit tasks are created once, outside the inner loop, so every periodic pass waits on
        // the same two tasks.
        var serverExit = server.WaitForExitAsync();
        var relayExit = relay.WaitForExitAsync();
        while (true)
        {
          // Each pass gets a new delay. When the delay wins, an update check runs, and if it
          // returns false the children keep running untouched.
          var periodicCheck = Task.Delay(TimeSpan.FromMinutes(updateCheckMinutes));
          var completedExit = await Task.WhenAny(serverExit, relayExit, periodicCheck);
          if (completedExit != periodicCheck) break;

          if (!await TryAutoUpdateAsync(settings, token, "periodic")) continue;

          // After the updater has started, both children are killed and Main returns; the finally
          // block then calls TerminateProcess again on the disposed processes, and its try blocks
          // swallow any error.
          TerminateProcess(relay);
          TerminateProcess(server);
          return;
        }
        int? serverExitCode = server.HasExited ? server.ExitCode : null;
        int? relayExitCode = relay.HasExited ? relay.ExitCode : null;
        Log($"A runtime child exited; serverExit={serverExitCode?.ToString() ?? "running"}, relayExit={relayExitCode?.ToString() ?? "running"}, restarting.");
        // The relay exiting with code 3 is treated as a rejected credential, so the loop stops
        // restarting, kills the server and reopens pairing.
        if (relayExitCode == 3)
        {
          TerminateProcess(server);
          Log("Device credential was rejected; opening pairing UI.");
          LaunchPairingUi();
          return;
        }
      }
      catch (Exception error)
      {
        Log($"Supervisor error: {error.Message}");
      }
      finally
      {
        TerminateProcess(relay);
        TerminateProcess(server);
      }
      // The 3-second pause keeps a child that fails at once from being restarted in a tight loop.
      await Task.Delay(3000);
    }

    // Logging never throws. Past 5,000,000 bytes the log is moved over launcher.previous.log, so
    // at most two files are kept. The lock keeps the children's output threads from colliding on
    // the file.
    void Log(string message)
    {
      lock (logLock)
      try
      {
        // Each message becomes one line, prefixed with a round-trip UTC timestamp.
        File.AppendAllText(logPath, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
        var info = new FileInfo(logPath);
        // The size check runs after the append, so the rotated file includes the line that pushed
        // it past the limit.
        if (info.Exists && info.Length > 5_000_000)
          File.Move(logPath, Path.Combine(logDir, "launcher.previous.log"), true);
      }
      catch { }
    }

    void LaunchPairingUi()
    {
      // The pairing app is started through the shell only if it sits next to the launcher; when it
      // is missing or fails to start, the caller still exits.
      var ui = Path.Combine(installDir, "BrideMexPair.exe");
      if (File.Exists(ui))
      {
        try { Process.Start(new ProcessStartInfo(ui) { UseShellExecute = true }); }
        catch { }
      }
    }

    void StartSystemTray(Settings settings, string token)
    {
      // The menu texts are Polish when the UI culture's two-letter code is "pl", and English
      // otherwise.
      var polish = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("pl", StringComparison.OrdinalIgnoreCase);
      var localRelease = ReadLocalRelease();
      // With version 2.3.1 and commit abcdef123 the label is "v2.3.1 · abcdef1"; a commit shorter
      // than 7 characters is shown whole, and a missing release.json gives the fixed fallback
      // label.
      var versionLabel = localRelease is null ? "v1.10.0" : $"v{localRelease.Version}" + (string.IsNullOrWhiteSpace(localRelease.Commit) ? "" : $" · {localRelease.Commit[..Math.Min(7, localRelease.Commit.Length)]}");
      // WinForms needs an STA thread with a message loop. Application.Run pumps messages for the
      // tray icon, and IsBackground keeps this thread from holding the process open.
      var trayThread = new Thread(() =>
      {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var menu = new ContextMenuStrip { ShowImageMargin = false, BackColor = Color.FromArgb(14, 19, 27), ForeColor = Color.FromArgb(239, 244, 249), Font = new Font("Segoe UI", 9.5f) };
        var statusItem = new ToolStripMenuItem(polish ? $"● Online · {settings.DeviceName}" : $"● Online · {settings.DeviceName}") { Enabled = false, ForeColor = Color.FromArgb(139, 245, 199) };
        var versionItem = new ToolStripMenuItem(versionLabel) { Enabled = false, ForeColor = Color.FromArgb(118, 132, 147) };
        var openDashboard = new ToolStripMenuItem(polish ? "Otwórz centrum sterowania" : "Open control center");
        var pairAgain = new ToolStripMenuItem(polish ? "Połącz ponownie ten komputer" : "Reconnect this computer");
        var checkUpdate = new ToolStripMenuItem(polish ? "Sprawdź aktualizacje" : "Check for updates");
        var openLogs = new ToolStripMenuItem(polish ? "Otwórz logi" : "Open logs");
        var exit = new ToolStripMenuItem(polish ? "Wyjdź" : "Exit");
        // The icon comes from the launcher's own executable, or the default application icon if
        // none can be extracted.
        using var icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty) ?? SystemIcons.Application;
        var notify = new NotifyIcon { Icon = icon, Visible = true, Text = $"BrideMex · {settings.DeviceName}", ContextMenuStrip = menu };
        openDashboard.Click += (_, _) => OpenUrl("https://control-center.example/dashboard");
        pairAgain.Click += (_, _) => LaunchPairingUi();
        openLogs.Click += (_, _) => OpenFolder(logDir);
        exit.Click += (_, _) => Environment.Exit(0);
        checkUpdate.Click += async (_, _) =>
        {
          // The Enabled check plus disabling the item block a second click while a check is still
          // running.
          if (!checkUpdate.Enabled) return;
          checkUpdate.Enabled = false;
          checkUpdate.Text = polish ? "Sprawdzam aktualizacje…" : "Checking for updates…";
          try
          {
            // The reason "manual" makes TryAutoUpdateAsync rethrow its failures, which land in the
            // catch below and show a warning balloon.
            if (await TryAutoUpdateAsync(settings, token, "manual"))
            {
              notify.ShowBalloonTip(2500, "BrideMex", polish ? "Pobieram aktualizację i uruchomię ją automatycznie." : "Downloading the update. It will install automatically.", ToolTipIcon.Info);
              // The 350 ms pause gives the balloon time to appear before Environment.Exit ends the
              // process.
              await Task.Delay(350);
              Environment.Exit(0);
              return;
            }
            notify.ShowBalloonTip(2200, "BrideMex", polish ? "Masz najnowszą wersję." : "You're up to date.", ToolTipIcon.Info);
          }
          catch (Exception error)
          {
            Log($"Manual update check failed: {error.Message}");
            notify.ShowBalloonTip(2500, "BrideMex", polish ? "Nie udało się sprawdzić aktualizacji." : "Could not check for updates.", ToolTipIcon.Warning);
          }
          finally
          {
            checkUpdate.Text = polish ? "Sprawdź aktualizacje" : "Check for updates";
            checkUpdate.Enabled = true;
          }
        };
        menu.Items.Add(statusItem);
        menu.Items.Add(versionItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(openDashboard);
        menu.Items.Add(pairAgain);
        menu.Items.Add(checkUpdate);
        menu.Items.Add(openLogs);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exit);
        notify.DoubleClick += (_, _) => OpenUrl("https://control-center.example/dashboard");
        Application.Run();
        notify.Visible = false;
        notify.Dispose();
      })
      { IsBackground = true, Name = "BrideMexTray" };
      trayThread.SetApartmentState(ApartmentState.STA);
      trayThread.Start();
    }

    // Deletes update folders last written more than 7 days ago. A failure on one folder is ignored
    // so the rest are still checked, and the outer catch covers a failed enumeration.
    void CleanupUpdateWorkspaces()
    {
      try
      {
        if (!Directory.Exists(updatesDir)) return;
        foreach (var directory in Directory.EnumerateDirectories(updatesDir))
        {
          try
          {
            if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(directory) > TimeSpan.FromDays(7))
              Directory.Delete(directory, recursive: true);
          }
          catch { }
        }
      }
      catch { }
    }

    // A missing, unreadable or malformed release.json gives null, which callers treat as having no
    // local identity.
    LocalRelease? ReadLocalRelease()
    {
      try
      {
        if (!File.Exists(releaseInfoPath)) return null;
        return JsonSerializer.Deserialize<LocalRelease>(File.ReadAllText(releaseInfoPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
      }
      catch { return null; }
    }

    // A marker named after the sanitised build id in update-failures blocks that build for 24
    // hours after the marker's last write. An older marker is deleted so the build can be retried,
    // a blank id is never blocked, and a file-system error while checking counts as blocked.
    bool IsQuarantined(string buildId)
    {
      var safeId = SafeFileComponent(buildId);
      if (string.IsNullOrWhiteSpace(safeId)) return false;
      var marker = Path.Combine(updateFailuresDir, safeId + ".json");
      if (!File.Exists(marker)) return false;
      try
      {
        if (DateTimeOffset.UtcNow - File.GetLastWriteTimeUtc(marker) < TimeSpan.FromHours(24)) return true;
        File.Delete(marker);
      }
      catch { return true; }
      return false;
    }

    // Returns true only once an updater process has been started, and the caller must then exit.
    // Every failure is logged and gives false, except in a manual check, which rethrows so that its
    // caller can warn the user.
    async Task<bool> TryAutoUpdateAsync(Settings settings, string token, string reason)
    {
      try
      {
        var local = ReadLocalRelease();
        // The local identity is required, because its fields are sent in the manifest query and
        // used for the comparison.
        if (local is null || string.IsNullOrWhiteSpace(local.BuildId))
        {
          Log("Auto-update skipped: local release identity is unavailable.");
          return false;
        }

        if (!File.Exists(updaterExe))
        {
          Log("Auto-update skipped: updater executable is missing.");
          return false;
        }

        // A 401 from the gateway comes back as null and is a quiet skip; any other HTTP failure
        // throws.
        var remote = await FetchRemoteReleaseAsync(settings, token, local);
        if (remote is null) return false;
        if (!IsNewerRelease(local, remote)) return false;

        // The build id becomes a folder name with only safe characters; for example "win/42 rc"
        // becomes "win42rc", and an id with nothing left is rejected.
        var buildId = SafeFileComponent(remote.BuildId);
        if (string.IsNullOrWhiteSpace(buildId)) throw new InvalidDataException("Remote release build id is invalid.");
        // The raw id is passed here because IsQuarantined sanitises it itself, so both paths use
        // the same marker name.
        if (IsQuarantined(remote.BuildId))
        {
          Log($"Auto-update skipped: build is quarantined after a previous failed install target={remote.BuildId}");
          return false;
        }

        Log($"Update available reason={reason} current={local.BuildId} target={remote.BuildId}");
        var updateDir = Path.Combine(updatesDir, buildId);
        Directory.CreateDirectory(updateDir);
        var installerPath = Path.Combine(updateDir, "BrideMexSetup.exe");
        var updaterCopy = Path.Combine(updateDir, "BrideMexUpdater.exe");
        // Download and verification happen before the updater is copied or started, so a failed
        // download never starts an updater.
        await DownloadInstallerAsync(remote, installerPath);
        // The updater runs from its copy in the update folder, while installDir itself is passed
        // to it as the install target.
        File.Copy(updaterExe, updaterCopy, true);

        var updater = new ProcessStartInfo(updaterCopy)
        {
          UseShellExecute = false,
          WorkingDirectory = updateDir,
          CreateNoWindow = true
        };
        // The updater receives the verified installer path, the expected hash, the build id, this
        // process id and the install folder as separate arguments, so no manual quoting is needed.
        updater.ArgumentList.Add("--installer");
        updater.ArgumentList.Add(installerPath);
        updater.ArgumentList.Add("--expected-sha");
        updater.ArgumentList.Add(remote.Sha256);
        updater.ArgumentList.Add("--build-id");
        updater.ArgumentList.Add(remote.BuildId);
        updater.ArgumentList.Add("--launcher-pid");
        updater.ArgumentList.Add(Environment.ProcessId.ToString());
        updater.ArgumentList.Add("--install-dir");
        updater.ArgumentList.Add(installDir);
        updater.Environment["LOCALCOMMANDER_STATE_DIR"] = stateDir;
        // The true result obliges the caller to shut down; nothing here waits for the updater.
        Process.Start(updater);
        Log($"Updater started for build={remote.BuildId}");
        return true;
      }
      catch (Exception error) when (reason != "manual")
      {
        Log($"Auto-update check failed: {error.Message}");
        return false;
      }
    }

    Process StartRuntime(string script, bool relay)
    {
      // Both children run the same node.exe with the same environment; the relay flag only labels
      // their log lines.
      var start = new ProcessStartInfo(nodeExe)
      {
        WorkingDirectory = appDir,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      start.ArgumentList.Add(script);
      start.Environment["BRIDEMEX_EXPOSURE_PROFILE"] = "public";
      // The trailing slash is trimmed so that child code appending paths does not produce a double
      // slash.
      start.Environment["BRIDEMEX_GATEWAY_URL"] = settings.GatewayUrl.TrimEnd('/');
      start.Environment["BRIDEMEX_DEVICE_TOKEN"] = token;
      start.Environment["BRIDEMEX_DEVICE_ID"] = settings.DeviceId;
      start.Environment["BRIDEMEX_PORT"] = "18765";
      start.Environment["BRIDEMEX_LOCAL_MCP_URL"] = localMcpUrl;
      // When the bundled Python exists, its folder and its Scripts folder are placed ahead of the
      // inherited PATH, so the children find that interpreter first.
      if (File.Exists(pythonExe))
      {
        start.Environment["BRIDEMEX_PYTHON_EXECUTABLE"] = pythonExe;
        var adjacentScripts = Path.Combine(runtimeDir, "python", "Scripts");
        start.Environment["PATH"] = $"{Path.GetDirectoryName(pythonExe)};{adjacentScripts};{(start.Environment.TryGetValue("PATH", out var path) ? path : Environment.GetEnvironmentVariable("PATH"))}";
      }
      var process = new Process { StartInfo = start, EnableRaisingEvents = true };
      // Output lines arrive on pool threads and go through Log, whose lock serialises them; blank
      // lines are dropped.
      process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log($"{(relay ? "relay" : "mcp")} {e.Data}"); };
      process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log($"{(relay ? "relay" : "mcp")} ERR {e.Data}"); };
      process.Start();
      NativeJob.Assign(process);
      // Asynchronous reading starts only after Start, which BeginOutputReadLine requires.
      process.BeginOutputReadLine();
      process.BeginErrorReadLine();
      return process;
    }

    // Makes up to 30 attempts about one second apart, each limited to 2 seconds, so giving up
    // takes roughly 30 to 90 seconds. A server that exits ends the wait at once with false.
    async Task<bool> WaitForMcpAsync(Process server)
    {
      using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
      for (var i = 0; i < 30; i++)
      {
        if (server.HasExited) return false;
        try
        {
          using var request = new HttpRequestMessage(HttpMethod.Post, localMcpUrl);
          request.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
          request.Content = new StringContent("""{"jsonrpc":"2.0","id":1,"method":"tools/list","params":{}}""", Encoding.UTF8, "application/json");
          var response = await http.SendAsync(request);
          // Any status below 500, 4xx included, counts as ready because it shows the listener
          // answers; connection errors and timeouts are swallowed and retried.
          if ((int)response.StatusCode < 500) return true;
        }
        catch { }
        await Task.Delay(1000);
      }
      return false;
    }
  }

  /// <summary>
  /// Kills the whole process tree if the process is still running, then disposes it. Null is
  /// ignored and every error is swallowed, so a second call on the same process does nothing
  /// harmful.
  /// </summary>
  private static void TerminateProcess(Process? process)
  {
    if (process is null) return;
    try
    {
      if (!process.HasExited)
        process.Kill(entireProcessTree: true);
    }
    catch { }

    try
    {
      process.Dispose();
    }
    catch { }
  }

  /// <summary>
  /// Sends the local build id, version and build time as query parameters, with the token under the
  /// "Device" scheme. A 401 gives null, any other failure throws, and a JSON body of null also
  /// gives null.
  /// </summary>
  private static async Task<RemoteRelease?> FetchRemoteReleaseAsync(Settings settings, string token, LocalRelease local)
  {
    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    var query = $"?buildId={Uri.EscapeDataString(local.BuildId)}&version={Uri.EscapeDataString(local.Version)}&builtAt={Uri.EscapeDataString(local.BuiltAt)}";
    using var request = new HttpRequestMessage(HttpMethod.Get, settings.GatewayUrl.TrimEnd('/') + "/device/releases/windows" + query);
    request.Headers.Authorization = new AuthenticationHeaderValue("Device", token);
    using var response = await http.SendAsync(request);
    if (response.StatusCode == HttpStatusCode.Unauthorized) return null;
    if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Update check failed with HTTP {(int)response.StatusCode}.");
    var text = await response.Content.ReadAsStringAsync();
    return JsonSerializer.Deserialize<RemoteRelease>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
  }

  /// <summary>
  /// Rules in order: a blank or identical build id is never newer. Parsable versions that differ
  /// decide (2.1.0 over 2.0.9 is newer; 1.9 against 2.0 is not), so a lower version is never
  /// installed even if UpdateAvailable is true. Equal or unparsable versions fall back to build
  /// times, and only then is the server's flag used.
  /// </summary>
  private static bool IsNewerRelease(LocalRelease local, RemoteRelease remote)
  {
    if (string.IsNullOrWhiteSpace(remote.BuildId)) return false;
    if (string.Equals(remote.BuildId, local.BuildId, StringComparison.Ordinal)) return false;
    if (Version.TryParse(remote.Version, out var remoteVersion) && Version.TryParse(local.Version, out var localVersion))
    {
      var comparison = remoteVersion.CompareTo(localVersion);
      if (comparison != 0) return comparison > 0;
    }
    if (DateTimeOffset.TryParse(remote.BuiltAt, out var remoteBuilt) && DateTimeOffset.TryParse(local.BuiltAt, out var localBuilt))
      return remoteBuilt > localBuilt;
    return remote.UpdateAvailable;
  }

  /// <summary>
  /// Accepts only absolute HTTPS URLs. The data is streamed into a ".part" file, checked for size
  /// and SHA-256, and only then moved to the destination; the finally block deletes any leftover
  /// ".part".
  /// </summary>
  private static async Task DownloadInstallerAsync(RemoteRelease release, string destination)
  {
    if (string.IsNullOrWhiteSpace(release.Url)) throw new InvalidDataException("Release URL is missing.");
    if (!Uri.TryCreate(release.Url, UriKind.Absolute, out var releaseUri) || releaseUri.Scheme != Uri.UriSchemeHttps)
      throw new InvalidDataException("Release download URL must use HTTPS.");
    using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    using var response = await http.GetAsync(releaseUri, HttpCompletionOption.ResponseHeadersRead);
    response.EnsureSuccessStatusCode();

    // The early size check runs only when the manifest gives Bytes above zero and the response has
    // a Content-Length header.
    if (release.Bytes > 0 && response.Content.Headers.ContentLength is { } contentLength && contentLength != release.Bytes)
      throw new InvalidDataException("Release size does not match the authenticated manifest.");

    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
    var partial = destination + ".part";
    try
    {
      using (var input = await response.Content.ReadAsStreamAsync())
      using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
      {
        await input.CopyToAsync(output);
        await output.FlushAsync();
      }

      if (release.Bytes > 0 && new FileInfo(partial).Length != release.Bytes)
        throw new InvalidDataException("Downloaded installer size does not match the authenticated manifest.");
      // A SHA-256 digest is 64 hex characters; a value of that length with non-hex characters
      // makes FromHexString throw, which also aborts the download.
      if (string.IsNullOrWhiteSpace(release.Sha256) || release.Sha256.Length != 64) throw new InvalidDataException("Release SHA-256 is missing or invalid.");
      var actualHash = Convert.FromHexString(ComputeSha256(partial));
      var expectedHash = Convert.FromHexString(release.Sha256.Trim().ToLowerInvariant());
      // The hashes are compared as bytes, so upper- or lower-case hex in the manifest gives the
      // same result.
      if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
        throw new InvalidDataException("Downloaded installer SHA-256 does not match the authenticated manifest.");

      File.Move(partial, destination, true);
    }
    finally
    {
      try { if (File.Exists(partial)) File.Delete(partial); } catch { }
    }
  }

  /// <summary>
  /// Keeps letters, digits, '-', '.' and '_' and drops everything else, including path separators
  /// and spaces; an input with none of these gives an empty string.
  /// </summary>
  private static string SafeFileComponent(string value)
  {
    return new string(value.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_').ToArray()).Trim();
  }

  private static string ComputeSha256(string filePath)
  {
    using var stream = File.OpenRead(filePath);
    // Gives 64 lowercase hex characters for the file's SHA-256.
    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
  }

  private static void OpenUrl(string url)
  {
    // Opens the URL with the shell's default handler and ignores any failure.
    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
    catch { }
  }

  private static void OpenFolder(string folder)
  {
    // Opens the folder in Explorer and ignores any failure.
    try { Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true }); }
    catch { }
  }
}
