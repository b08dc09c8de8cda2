/*
 * Creates a six-digit join PIN and writes it, with its expiry and the shop's slug and name, to a
 * shared JSON file. A one-second timer counts down the ten minutes; at zero it blanks the PIN and
 * deletes the file. The constructor fills in the LAN address line, hooks up the timer and then
 * publishes the first PIN. The "new PIN" button overwrites the file and resets the expiry. Closing
 * the window also deletes the file, so a PIN stays published only while this dialog is open and
 * unexpired.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using pos_app.Configuration;
using pos_app.Shared.Services;

namespace pos_app.Setup;

/// <summary>
/// شاشة "ربط جهاز كاشير جديد" — the server surface of the PIN connect path.
/// Generates a 6-digit join PIN, publishes it where the LAN-only
/// /admin/join-handshake endpoint can read it, and counts it down for ten
/// minutes.
/// </summary>
public partial class CashierJoinDialog : Window
{
    // The file the join handshake reads to check a cashier's PIN.
    private static readonly string PinFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Torromex",
        "join-pin.json");
    private static readonly string LicenseFilePath = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "license.lic");
    private static readonly string CloudEnvPath = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "cloud.env");

    private const int PinValidMinutes = 10;

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTime _expiresAtUtc;

    public CashierJoinDialog()
    {
        InitializeComponent();
        // The address line is filled before the PIN step, so it still shows if PIN creation fails.
        LoadServerIps();
        _timer.Tick += (_, _) => UpdateCountdown();
        GenerateAndPublishPin();
    }

    private void LoadServerIps()
    {
        try
        {
            var lan = DatabaseConfigManager.GetLocalLanIPs();
            ServerIpText.Text = lan.Count == 0
                ? "تعذّرت قراءة عنوان الشبكة"
                : string.Join("   |   ", lan);
        }
        catch
        {
            ServerIpText.Text = "تعذّرت قراءة عنوان الشبكة";
        }
    }

    private void GenerateAndPublishPin()
    {
        try
        {
            // 000000–999999 from four crypto bytes — never Random.
            Span<byte> bytes = stackalloc byte[4];
            RandomNumberGenerator.Fill(bytes);
            // The modulo keeps the last six decimal digits, and D6 pads them with zeros. For
            // example, 4,294,967,295 gives "967295" and 42 gives "000042".
            string pin = (BitConverter.ToUInt32(bytes) % 1_000_000).ToString("D6");
            // The same instant feeds both the JSON expiry and the on-screen countdown, so the two
            // agree.
            _expiresAtUtc = DateTime.UtcNow.AddMinutes(PinValidMinutes);

            var (slug, businessName) = ReadShopIdentity();
            var json = JsonSerializer.Serialize(new
            {
                pin,
                expiresAtUtc = _expiresAtUtc.ToString("o"),
                slug,
                businessName,
            });
            Directory.CreateDirectory(Path.GetDirectoryName(PinFile)!);
            // The write replaces the whole file, so it only ever holds the latest PIN and expiry.
            File.WriteAllText(PinFile, json, new UTF8Encoding(false)); // no BOM

            // For example, "123456" is shown as "123 456".
            PinText.Text = pin[..3] + " " + pin[3..];
            HideStatus();
            _timer.Start();
            // This fills the label at once instead of waiting for the first tick one second later.
            UpdateCountdown();
        }
        catch (Exception ex)
        {
            // Stopping the timer and deleting the file on failure means no stale PIN from an
            // earlier attempt stays published.
            _timer.Stop();
            CountdownText.Text = "";
            TryDeletePinFile();
            PinText.Text = "— — —";
            pos_app.Shared.Services.StartupLog.Write("رمز الانضمام: خطأ", ex.Message);
            ShowStatus("تعذّر إنشاء الرمز. أعد المحاولة، وإن تكرّر تواصل مع الدعم الفني على واتساب 0900000000");
        }
    }

    // Best-effort slug + display name from the owner's license.lic and cloud.env.
    // A bad/missing license simply leaves them empty — it never blocks PIN
    // generation.
    private static (string Slug, string BusinessName) ReadShopIdentity()
    {
        try
        {
            if (File.Exists(LicenseFilePath))
            {
                var raw = File.ReadAllText(LicenseFilePath);
                if (SignedLicense.IsSignedEnvelope(raw))
                {
                    var decoded = SignedLicense.Parse(raw);
                    // The license is used only if it is a signed envelope that parses as valid
                    // with a payload. Null fields become "".
                    if (decoded.IsValid && decoded.Payload is not null)
                    {
                        return (decoded.Payload.Slug ?? "", decoded.Payload.BusinessName ?? "");
                    }
                }
            }
        }
        catch
        {
        }

        // Fallback: cloud.env's ORG_SLUG / ORG_NAME.
        try
        {
            if (File.Exists(CloudEnvPath))
            {
                string slug = "", orgName = "";
                foreach (var line in File.ReadAllLines(CloudEnvPath))
                {
                    var t = line.Trim();
                    // The key match ignores case, and a later duplicate line overrides an earlier
                    // one. For example, "ORG_SLUG= abc " gives "abc".
                    if (t.StartsWith("ORG_SLUG=", StringComparison.OrdinalIgnoreCase))
                        slug = t.Substring("ORG_SLUG=".Length).Trim();
                    else if (t.StartsWith("ORG_NAME=", StringComparison.OrdinalIgnoreCase))
                        orgName = t.Substring("ORG_NAME=".Length).Trim();
                }
                // This fallback applies only when a slug was found. The name may still be empty.
                if (!string.IsNullOrEmpty(slug))
                    return (slug, orgName);
            }
        }
        catch
        {
        }

        // If neither source works, both values are empty strings and are still written into the
        // JSON.
        return ("", "");
    }

    private void UpdateCountdown()
    {
        // For example, 9 minutes 59.6 seconds left shows as "09:59". The total never exceeds ten
        // minutes, so an hour part never has to be shown.
        var left = _expiresAtUtc - DateTime.UtcNow;
        // At expiry the timer stops and the file is deleted, so the PIN is gone from both the
        // screen and the file.
        if (left <= TimeSpan.Zero)
        {
            _timer.Stop();
            CountdownText.Text = "انتهت صلاحية الرمز — اضغط «رمز جديد»";
            PinText.Text = "— — —";
            TryDeletePinFile();
            return;
        }
        CountdownText.Text = $"صالح لمدة {left.Minutes:D2}:{left.Seconds:D2}";
    }

    private void NewPin_Click(object sender, RoutedEventArgs e) => GenerateAndPublishPin();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// This runs however the window closes, including the close button, so the PIN file is removed
    /// every time.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        TryDeletePinFile();
        base.OnClosed(e);
    }

    private static void TryDeletePinFile()
    {
        // Errors are ignored, because a missing or locked file must not stop the dialog from
        // closing or expiring.
        try
        {
            if (File.Exists(PinFile))
            {
                File.Delete(PinFile);
            }
        }
        catch
        {
        }
    }

    private void ShowStatus(string msg)
    {
        StatusText.Text = msg;
        StatusText.Visibility = Visibility.Visible;
    }
    private void HideStatus()
    {
        StatusText.Text = "";
        StatusText.Visibility = Visibility.Collapsed;
    }
}
