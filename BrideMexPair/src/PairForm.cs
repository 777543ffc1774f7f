/*
 * Collects a gateway URL and a pairing code, posts them with the machine name to the gateway's
 * /device/pair endpoint, and on success stores the returned device id in settings.json and the
 * returned token, encrypted with DPAPI for the current user, in device-token.bin. The constructor
 * fills the URL from an existing settings.json and the code from the first command-line argument,
 * and ConnectAsync runs on each Connect click or Enter. Every visible text is chosen in Polish or
 * English. A failure leaves the form open with the error in the status line and Connect enabled
 * again.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Pairs this computer with the gateway and writes the settings.json and the protected
/// device-token.bin that the launcher reads; then starts the launcher beside it and closes.
/// </summary>
internal sealed class PairForm : Form
{
    /// <summary>
    /// Read once, when the form is built, so a culture change after construction does not alter
    /// this form's text.
    /// </summary>
    private readonly bool polish = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("pl", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The constructor reads settings.json from this folder and ConnectAsync writes both files into
    /// it, so the prefill and the writes always use the same place.
    /// </summary>
    private readonly string stateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrideMex");
    /// <summary>
    /// The names "gatewayUrl", "connect" and "status" are looked up through Controls[...] by the
    /// tests, so renaming these controls breaks those lookups.
    /// </summary>
    private readonly TextBox gatewayUrlBox = new TextBox { Name = "gatewayUrl", Left = 16, Top = 36, Width = 360 };
    private readonly TextBox codeBox = new TextBox { Name = "pairingCode", Left = 16, Top = 92, Width = 160 };
    private readonly Button connectButton = new Button { Name = "connect", Left = 276, Top = 90, Width = 100 };
    private readonly Label statusLabel = new Label { Name = "status", Left = 16, Top = 132, Width = 360, Height = 40 };

    public PairForm(string[] args)
    {
        Text = polish ? "BrideMex · Połącz ten komputer" : "BrideMex · Connect this computer";
        ClientSize = new Size(392, 180);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        connectButton.Text = polish ? "Połącz" : "Connect";
        Controls.Add(new Label { Text = polish ? "Adres bramy" : "Gateway URL", Left = 16, Top = 14, Width = 360 });
        Controls.Add(gatewayUrlBox);
        Controls.Add(new Label { Text = polish ? "Kod parowania" : "Pairing code", Left = 16, Top = 70, Width = 360 });
        Controls.Add(codeBox);
        Controls.Add(connectButton);
        Controls.Add(statusLabel);
        // Pressing Enter in either box clicks Connect.
        AcceptButton = connectButton;

        string settingsPath = Path.Combine(stateDir, "settings.json");
        // Any failure here, whether unreadable JSON or a gatewayUrl that is not a string, is
        // swallowed and the box stays empty. A missing property or a JSON null also gives "".
        try
        {
            if (File.Exists(settingsPath))
            {
                using JsonDocument settings = JsonDocument.Parse(File.ReadAllText(settingsPath));
                gatewayUrlBox.Text = settings.RootElement.TryGetProperty("gatewayUrl", out JsonElement url) ? url.GetString() ?? "" : "";
            }
        }
        catch
        {
        }
        // A code passed as the first argument, for example "BrideMexPair.exe 123456", is filled
        // in. Any further arguments are ignored.
        codeBox.Text = args.Length > 0 ? args[0] : "";
        connectButton.Click += async (_, _) => await ConnectAsync();
    }

    private async Task ConnectAsync()
    {
        string gatewayUrl = gatewayUrlBox.Text.Trim().TrimEnd('/');
        string code = codeBox.Text.Trim();
        // Blank input is rejected before any request is made, and the button stays enabled.
        if (gatewayUrl.Length == 0 || code.Length == 0)
        {
            statusLabel.Text = polish ? "Podaj adres bramy i kod parowania." : "Enter the gateway URL and the pairing code.";
            return;
        }

        // The button stays disabled for the whole attempt so that a second click cannot start
        // another pairing. It is enabled again only on failure, because success closes the form.
        connectButton.Enabled = false;
        statusLabel.Text = polish ? "Łączenie…" : "Connecting…";
        try
        {
            using HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            string request = JsonSerializer.Serialize(new { code, deviceName = Environment.MachineName });
            using HttpResponseMessage response = await http.PostAsync(gatewayUrl + "/device/pair", new StringContent(request, Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode)
            {
                // A non-success status is turned into an exception so it reaches the shared catch.
                // A 401 shows "Could not connect: the gateway answered HTTP 401".
                throw new HttpRequestException((polish ? "brama odpowiedziała HTTP " : "the gateway answered HTTP ") + (int)response.StatusCode);
            }
            using JsonDocument paired = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // GetProperty throws when deviceId or token is missing, and GetString throws on a
            // non-string; both land in the catch. A JSON null becomes "" and is rejected below.
            string deviceId = paired.RootElement.GetProperty("deviceId").GetString() ?? "";
            string token = paired.RootElement.GetProperty("token").GetString() ?? "";
            if (deviceId.Length == 0 || token.Length == 0)
            {
                throw new InvalidDataException(polish ? "brama nie podała urządzenia" : "the gateway gave no device");
            }

            // Nothing is written until both values have passed the check, so a refused or
            // malformed reply leaves earlier files as they were.
            Directory.CreateDirectory(stateDir);
            // settings.json is replaced whole, not merged, and holds only these three keys.
            File.WriteAllText(Path.Combine(stateDir, "settings.json"), JsonSerializer.Serialize(new { gatewayUrl, deviceId, deviceName = Environment.MachineName }));
            File.WriteAllBytes(Path.Combine(stateDir, "device-token.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
            // The launcher is looked for next to this program's own executable. If it is absent,
            // pairing still counts as done and the form just closes.
            string launcher = Path.Combine(AppContext.BaseDirectory, "LocalCommanderLauncher.exe");
            if (File.Exists(launcher))
            {
                Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = true });
            }
            Close();
        }
        catch (Exception error)
        {
            // A failure after the writes, such as Process.Start throwing, still shows here even
            // though both files are already saved.
            statusLabel.Text = (polish ? "Nie udało się połączyć: " : "Could not connect: ") + error.Message;
            connectButton.Enabled = true;
        }
    }
}
