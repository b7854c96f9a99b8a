/*
 * Tracks a fixed-length demo period for each machine and user. The first-run and last-run times
 * are kept as an AES-GCM-encrypted JSON record, both in a file under local application data and in
 * a per-user registry value. The key is derived from a machine fingerprint. The status is computed
 * on the first read of Current, which also writes the new last-run time back, and is then cached
 * for the life of the process. RequireActive lets UI code gate an action: it shows a message when
 * the period has ended or the clock seems to have gone backwards.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ReachQ.Services;

public static class TrialService
{
    private const int TrialDays = 14;
    private const string RegistryPath = @"Software\IxnoLix\ReachQ";
    private const string RegistryValue = @"DemoState";
    private const string KeySalt = "ReachQ.Demo.2026.MainVersion.1";
    private static readonly string StatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReachQ", "demo-license.dat");
    private static TrialStatus? _current;

    /// <summary>
    /// The first read evaluates the status and saves it. Later reads return the cached result even
    /// if the period ends while the program runs.
    /// </summary>
    public static TrialStatus Current => _current ??= EvaluateAndTouch();

    public static bool RequireActive(System.Windows.Window owner, string action)
    {
        TrialStatus status = Current;
        if (status.IsActive) return true;

        // A detected clock change takes priority over plain expiry when choosing the message.
        string reason = status.ClockManipulationDetected
            ? "Die lokale Systemzeit liegt vor dem zuletzt protokollierten Programmstart."
            : $"Die 14-tägige ReachQ-DEMO ist am {status.ExpiresLocal:dd.MM.yyyy} abgelaufen.";
        System.Windows.MessageBox.Show(owner,
            reason + "\n\n" +
            $"„{action}“ steht nach der Aktivierung einer Vollversion wieder zur Verfügung. Vorhandene Projekte und Analyseergebnisse bleiben erhalten.",
            "ReachQ DEMO", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        // False tells the caller not to go on with the action.
        return false;
    }

    private static TrialStatus EvaluateAndTouch()
    {
        DateTime now = DateTime.UtcNow;
        string machine = GetMachineFingerprint();
        // If neither store yields a readable record, a fresh period starts now. It uses the
        // current fingerprint, so the new record is not treated as manipulation.
        TrialState state = ReadState(machine) ?? new TrialState(now, now, machine);
        // A five-minute margin allows for small clock corrections. With a last run at 10:00 UTC, a
        // start at 9:56 passes and a start at 9:54 is flagged.
        bool manipulation = state.MachineFingerprint != machine || now < state.LastRunUtc.AddMinutes(-5);
        DateTime expires = state.FirstRunUtc.AddDays(TrialDays);
        bool expired = manipulation || now >= expires;

        // Nothing is saved when manipulation is flagged, so a clock set backwards never lowers the
        // stored last-run time.
        if (!manipulation)
        {
            state = state with { LastRunUtc = now };
            WriteState(state, machine);
        }

        // Partial days round up, with a minimum of 1 while active: 2.3 days left shows 3, and 0.2
        // days shows 1.
        int remaining = expired ? 0 : Math.Max(1, (int)Math.Ceiling((expires - now).TotalDays));
        return new TrialStatus(!expired, expired, manipulation, remaining, state.FirstRunUtc.ToLocalTime(), expires.ToLocalTime());
    }

    /// <summary>
    /// The file copy is tried first, then the registry copy. The first payload that decrypts and
    /// deserializes wins. Errors are swallowed, so a damaged copy falls through to the other one.
    /// </summary>
    private static TrialState? ReadState(string machine)
    {
        var payloads = new System.Collections.Generic.List<string>();
        try
        { if (File.Exists(StatePath)) payloads.Add(File.ReadAllText(StatePath)); }
        catch { }
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key?.GetValue(RegistryValue) is string registry) payloads.Add(registry);
        }
        catch { }

        foreach (string payload in payloads)
        {
            try
            {
                string json = Decrypt(payload, machine);
                TrialState? state = JsonSerializer.Deserialize<TrialState>(json);
                // Deserialize returns null for a JSON null literal, and that case moves on to the
                // next payload.
                if (state is not null) return state;
            }
            catch { }
        }
        return null;
    }

    private static void WriteState(TrialState state, string machine)
    {
        // A failed file write is not caught, so it reaches whoever first read Current. Registry
        // failures are ignored.
        string payload = Encrypt(JsonSerializer.Serialize(state), machine);
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, payload, Encoding.UTF8);
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue(RegistryValue, payload, RegistryValueKind.String);
        }
        catch { }
    }

    private static string GetMachineFingerprint()
    {
        string source;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The MachineGuid value is used when present; otherwise the machine name is used.
            source = key?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
        }
        catch
        {
            source = Environment.MachineName;
        }
        // Adding the user name gives each Windows account on a machine its own fingerprint and its
        // own period. The SHA-256 hash becomes 64 hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source + "|" + Environment.UserName)));
    }

    private static string Encrypt(string plainText, string machine)
    {
        // SHA-256 gives a 32-byte key, which selects AES-256. The same derivation must stay in
        // step with Decrypt.
        byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(machine + "|" + KeySalt));
        // A new 12-byte nonce is drawn on every call. The stored layout is nonce, then 16-byte
        // tag, then ciphertext, all Base64-encoded.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] plain = Encoding.UTF8.GetBytes(plainText);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        using AesGcm aes = new(key, tag.Length);
        aes.Encrypt(nonce, plain, cipher, tag);
        return Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
    }

    private static string Decrypt(string protectedText, string machine)
    {
        byte[] blob = Convert.FromBase64String(protectedText);
        // The blob must be longer than nonce plus tag, 28 bytes, so an empty plaintext is
        // rejected.
        if (blob.Length <= 12 + 16) throw new InvalidDataException("Ungültiger DEMO-Status.");
        byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(machine + "|" + KeySalt));
        byte[] nonce = blob[..12];
        byte[] tag = blob[12..28];
        byte[] cipher = blob[28..];
        byte[] plain = new byte[cipher.Length];
        using AesGcm aes = new(key, tag.Length);
        // AES-GCM throws when the tag does not match, for example with a different fingerprint or
        // altered data. ReadState catches this.
        aes.Decrypt(nonce, cipher, tag, plain);
        return Encoding.UTF8.GetString(plain);
    }

    private sealed record TrialState(DateTime FirstRunUtc, DateTime LastRunUtc, string MachineFingerprint);
}
