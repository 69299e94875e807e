/*
 * Verifies a signed update manifest and a downloaded installer, then runs the installer silently
 * and restarts the app. Main reads name/value arguments and calls Verify, stopping there in
 * verify-only mode. Otherwise it waits for the running app to exit, calls Verify again, runs setup
 * into the app's folder, and checks the installed file version before relaunching. Verify decodes
 * an Envelope, checks the RSA signature over its embedded bytes, and reads a Release from those
 * same bytes. Any failure becomes an exception that Main writes to a result file and returns as
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Outer JSON of the manifest: signed holds the Base64 of a Release document, and signature holds
/// the Base64 of an RSA signature over those decoded bytes.
/// </summary>
[DataContract]
class Envelope
{
    [DataMember] public string algorithm;
    [DataMember] public string key_id;
    [DataMember] public string signed;
    [DataMember] public string signature;
}

[DataContract]
class Release
{
    [DataMember] public int schema;
    [DataMember] public string version;
    [DataMember] public string channel;
    [DataMember] public string platform;
    [DataMember] public string url;
    [DataMember] public string sha256;
    [DataMember] public long size;
    /// <summary>
    /// Seconds since the Unix epoch, range-checked in Verify.
    /// </summary>
    [DataMember] public double published_at;
}

class Program
{
    static T Parse<T>(byte[] bytes)
    {
        using (var stream = new MemoryStream(bytes))
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
    }

    /// <summary>
    /// Accepts exactly three dot-separated parts of one to four digits each, so "2.10.3" yields
    /// 2.10.3 while "2.10" or "v2.10.3" throw; the result has no revision part.
    /// </summary>
    static Version VersionOf(string text)
    {
        if (text == null || !System.Text.RegularExpressions.Regex.IsMatch(
            text, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$")) throw new Exception("Invalid version.");
        return new Version(text);
    }

    static Release Verify(string manifest, string package, string current)
    {
        // The size is checked before reading, so a manifest over 131,072 bytes is rejected without
        // being loaded.
        if (new FileInfo(manifest).Length > 128 * 1024) throw new Exception("Manifest too large.");
        var envelope = Parse<Envelope>(File.ReadAllBytes(manifest));
        if (envelope.algorithm != "rsa-pkcs1v15-sha256"
            || envelope.key_id != "weltavio-release-1")
            throw new Exception("Unknown signing key.");
        var data = Convert.FromBase64String(envelope.signed);
        using (var rsa = new RSACryptoServiceProvider())
        {
            // Keeps the imported public key out of any persisted key container.
            rsa.PersistKeyInCsp = false;
            rsa.ImportParameters(new RSAParameters {
                Modulus = Convert.FromBase64String("nXs5sDg34+CvqG6tAknYbxPGHNyyM6f+iV/xMoNjNPvkiiDk5zcdFRBC26L08Yyyizjw61CIB2jDp9AP0CRfvZh9H9yAPAKI4FYwXPghU5HJl6FrCtpKxx27rtbWMzma54sSOxcgSvDYqZN7SlcoCuVR53D2u/Lz/rbfEtf4cyxLYUN8FjQNdsaOcqNYdtR130lA2GxZ136WWXqTOHufSZ1Q5ICtlNzDwjetQ9AiftLE/9hsdynb1ZUWPCLdyCyly6Uj7HY8CBMPpRx1ritixE2wyGaTjOjdTn+PcFCpRMWtlm3FGniymVm9AtIJbuOTduPhoJGybqbwL7oDWxd9fjAGP8YG0KMVP2uyjZuVysMUVS+fNPbv/fVre7GAkKZN1vXLLTd2Rm00PPJP/gIE3oRlYijYjqyKALOQKd0uV+os6koTnBY0RhUndWlJEFoiWTPu5o7wu/1/awSwKZmjmAlEldg4RmbKf34/TNl9gT7jZzP2krCx41muk6c0TBRb"),
                Exponent = Convert.FromBase64String("AQAB")});
            if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"),
                Convert.FromBase64String(envelope.signature)))
                throw new Exception("Invalid update signature.");
        }
        // The Release is parsed from the signed bytes, so every field used below is covered by the
        // signature.
        var release = Parse<Release>(data);
        // An equal version also fails, e.g. release 1.4.0 against current 1.4.0.
        if (release.schema != 1 || release.channel != "stable" || release.platform != "windows-x64"
            || VersionOf(release.version) <= VersionOf(current))
            throw new Exception("This update is not newer than the installed app.");
        var primary = "DaldaRix-Asistan-Setup-" + release.version + ".exe";
        var fallback = "WeltaVio-Setup-" + release.version + ".exe";
        var isPrimaryUrl = release.url == "https://www.daldarix.com/updates/" + primary;
        var isFallbackUrl = release.url == "https://updates-mirror.example/showcase/updates/" + fallback;
        // The url must equal one of two exact addresses built from the signed version. Size must
        // lie in 1..805,306,368 bytes (768 MiB), and sha256 must be 64 lowercase hex characters,
        // the same form the hash below is rendered in.
        if (!(isPrimaryUrl || isFallbackUrl) || release.size <= 0 || release.size > 768L * 1024 * 1024
            || release.sha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(
                release.sha256, @"^[a-f0-9]{64}$"))
            throw new Exception("Invalid release metadata.");
        // The window runs from 366 days back to one day ahead: with now = 1,000,000,000,
        // published_at must lie in 968,377,600..1,000,086,400. NaN is tested separately because
        // every comparison with NaN is false.
        double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        if (double.IsNaN(release.published_at) || release.published_at > now + 86400
            || release.published_at < now - 86400 * 366)
            throw new Exception("Invalid release date.");
        // The package file name must be the one implied by whichever URL matched, and the package
        // must sit in the manifest's folder.
        if (Path.GetFileName(package) != (isPrimaryUrl ? primary : fallback)
            || Path.GetDirectoryName(Path.GetFullPath(package))
               != Path.GetDirectoryName(Path.GetFullPath(manifest)))
            throw new Exception("Unexpected update path.");
        var package_info = new FileInfo(package);
        // A reparse point such as a symbolic link or junction is refused, and the length must
        // equal the signed size before any hashing is done.
        if ((package_info.Attributes & FileAttributes.ReparsePoint) != 0
            || package_info.Length != release.size) throw new Exception("Unexpected package size or path.");
        using (var sha = SHA256.Create())
        using (var fs = File.OpenRead(package))
        {
            // BitConverter gives "AB-01-…"; removing the dashes and lowercasing yields the
            // 64-character form the regex above required.
            var hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            if (hash != release.sha256) throw new Exception("Package verification failed.");
        }
        return release;
    }

    /// <summary>
    /// Rejects quotes and line breaks so the value cannot end the quoted argument early; no
    /// escaping is done.
    /// </summary>
    static string Quote(string text)
    {
        if (text.Contains("\"") || text.Contains("\r")
            || text.Contains("\n")) throw new Exception("Invalid argument.");
        return "\"" + text + "\"";
    }

    [STAThread]
    static int Main(string[] args)
    {
        bool verifyOnly = args.Contains("--verify-only");
        try
        {
            // Each argument other than the flag takes the next one as its value, and a repeated
            // name keeps its last value. A required name that is absent throws
            // KeyNotFoundException, which the outer catch treats like any other failure.
            var values = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--verify-only") continue;
                if (i + 1 >= args.Length) throw new Exception("Missing argument.");
                values[args[i]] = args[++i];
            }
            string manifest = Path.GetFullPath(values["--manifest"]);
            string package = Path.GetFullPath(values["--package"]);
            Release release = Verify(manifest, package, values["--current"]);
            if (verifyOnly) return 0;

            string app = Path.GetFullPath(values["--app"]);
            if (Path.GetFileName(app) != "DaldaRix.exe" || !File.Exists(app))
                throw new Exception("Application path not found.");
            int pid = int.Parse(values["--pid"]);
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, and that
                // case is treated as the app having already exited.
                using (var old = Process.GetProcessById(pid))
                    if (!old.WaitForExit(120 * 1000))
                        throw new Exception("Application is still running. Try again later.");
            }
            catch (ArgumentException) { }
            // Verification runs again after the wait of up to two minutes, so files changed during
            // that time are caught before setup starts.
            Verify(manifest, package, values["--current"]);

            var setup = new ProcessStartInfo(package,
                "/SP- /SILENT /NORESTART /SUPPRESSMSGBOXES /DIR=" + Quote(Path.GetDirectoryName(app))
                + " /TASKS=" + Quote("desktopicon,toolpermissions")) {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(package),
            };
            using (var process = Process.Start(setup))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception("Setup did not complete (" + process.ExitCode
                                        + "). Your files are preserved.");
            }
            // Only the major, minor and build parts are compared, matching the three-part form
            // that VersionOf produces.
            var installed = FileVersionInfo.GetVersionInfo(app);
            var installedVersion = new Version(installed.FileMajorPart,
                installed.FileMinorPart, installed.FileBuildPart);
            if (installedVersion != VersionOf(release.version))
                throw new Exception("Installed version could not be confirmed. Open the app or run setup again.");
            var restart = new ProcessStartInfo(app) {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(app),
            };
            Process.Start(restart);
            return 0;
        }
        catch (Exception error)
        {
            try
            {
                // Writing the result file is best effort: a failure here is swallowed so the
                // dialog and the exit code still follow.
                File.WriteAllText(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "update-result.txt"),
                    DateTime.UtcNow.ToString("o") + " " + error.Message, Encoding.UTF8);
            }
            catch { }
            // In verify-only mode the outcome is reported only through the exit code and the
            // result file.
            if (!verifyOnly)
                MessageBox.Show("DaldaRix Asistan güncellenemedi.\n\n" + error.Message
                    + "\n\nİndirmeleriniz ve ayarlarınız korundu.",
                    "DaldaRix Asistan · Güncelleme",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
}
