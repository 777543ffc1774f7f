/*
 * Runs PairForm inside the test process by loading the built BrideMexPair.exe through reflection
 * and driving its controls by name. The files it writes are checked against the device list the
 * gateway keeps. The last test instead revokes a device under a running launcher and checks how
 * the launcher reacts. Connect pumps a real message loop with Application.Run until the form
 * either closes itself or enables its button again.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed class PairingTests : IDisposable
{
    private readonly Sandbox sandbox = new Sandbox();
    /// <summary>
    /// GetType with throwOnError true fails every test at construction when PairForm is not found,
    /// rather than later with a null.
    /// </summary>
    private readonly Type pairForm = Assembly.LoadFrom(Path.Combine(Sandbox.Root, "BrideMexPair", "bin", "Debug", "net48", "BrideMexPair.exe")).GetType("PairForm", true);

    // The pairing window runs in this process, so its LocalApplicationData is pointed at the sandbox.
    public PairingTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", sandbox.Data);

    public void Dispose()
    {
        // The process-wide variable is cleared before the sandbox folder goes away. Test
        // parallelisation is off for the assembly, so no other live test shares it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        sandbox.Dispose();
    }

    [Fact]
    public void ConnectWritesTheCredentialThatTheGatewayIssued()
    {
        sandbox.StartGateway();
        // "" means the form closed itself, which ConnectAsync does only after both files are
        // written. Code() returns the latest code the gateway printed.
        Assert.Equal("", Connect(PairForm(sandbox.Code()), sandbox.GatewayUrl));

        using JsonDocument settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(sandbox.State, "settings.json")));
        using JsonDocument devices = JsonDocument.Parse(File.ReadAllText(Path.Combine(sandbox.Home, "gateway", "devices.json")));
        JsonElement device = Assert.Single(devices.RootElement.EnumerateArray());
        Assert.Equal(sandbox.GatewayUrl, settings.RootElement.GetProperty("gatewayUrl").GetString());
        Assert.Equal(device.GetProperty("deviceId").GetString(), settings.RootElement.GetProperty("deviceId").GetString());
        // Decrypting as the same user must return exactly the token the gateway recorded.
        byte[] token = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(sandbox.State, "device-token.bin")), null, DataProtectionScope.CurrentUser);
        Assert.Equal(device.GetProperty("token").GetString(), Encoding.UTF8.GetString(token));
    }

    [Fact]
    public void ConnectWithoutACodeOrWithAWrongOneWritesNothing()
    {
        sandbox.StartGateway();
        // No argument leaves the code box empty, so the form refuses before sending any request.
        Assert.Equal("Enter the gateway URL and the pairing code.", Connect(PairForm(), sandbox.GatewayUrl));

        CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
        // The culture is set before the form is created, because PairForm reads it only in its
        // constructor.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("pl-PL");
        try
        {
            // The gateway answers a wrong code with 401, which appears after the Polish prefix.
            Assert.Equal("Nie udało się połączyć: brama odpowiedziała HTTP 401", Connect(PairForm("wrong"), sandbox.GatewayUrl));
        }
        finally
        {
            Thread.CurrentThread.CurrentUICulture = culture;
        }
        // Neither attempt creates the state folder, because ConnectAsync creates it only after a
        // valid reply.
        Assert.False(Directory.Exists(sandbox.State));
    }

    [Fact]
    public async Task RevokedDeviceMakesTheLauncherReopenPairing()
    {
        System.Diagnostics.Process launcher = await sandbox.StartPairedLauncherAsync();
        Assert.True(sandbox.WaitFor(() => sandbox.Log("launcher.log").Contains("relay Relay connected"), 90), sandbox.Log("launcher.log"));

        // An empty list revokes the token, because the gateway rereads this file on every request.
        File.WriteAllText(Path.Combine(sandbox.Home, "gateway", "devices.json"), "[]");
        sandbox.Exit(launcher);
        // After the rejection the relay exits with code 3, and the launcher then opens pairing and
        // exits without leaving a server behind.
        Assert.Contains("relayExit=3", sandbox.Log("launcher.log"));
        Assert.Contains("Device credential was rejected; opening pairing UI.", sandbox.Log("launcher.log"));
        Assert.Empty(sandbox.Processes("server.js"));
    }

    /// <summary>
    /// args is wrapped as the single element of object[] so that it binds to the constructor's
    /// string[] parameter.
    /// </summary>
    private Form PairForm(params string[] args) => (Form)Activator.CreateInstance(pairForm, new object[] { args });

    /// <summary>
    /// Shows the form with the URL filled and clicks Connect. Returns the status line once the button
    /// is enabled again, or "" when the form closed itself after pairing.
    /// </summary>
    private static string Connect(Form form, string gatewayUrl)
    {
        using (form)
        using (System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 200 })
        {
            string status = "";
            Control connect = form.Controls["connect"];
            form.Controls["gatewayUrl"].Text = gatewayUrl;
            // If the button never comes back, the tick closes the form after 30 seconds anyway and
            // returns whatever status is showing.
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            poll.Tick += (_, _) =>
            {
                // The form is kept open while the attempt is still running.
                if (!connect.Enabled && DateTime.UtcNow < deadline) return;
                status = form.Controls["status"].Text;
                form.Close();
            };
            // The click happens in Shown, once the message loop is running, so ConnectAsync's
            // continuations can resume on the UI thread.
            form.Shown += (_, _) =>
            {
                ((Button)connect).PerformClick();
                poll.Start();
            };
            // Blocks until the form closes, either through ConnectAsync or through the tick.
            Application.Run(form);
            return status;
        }
    }
}
