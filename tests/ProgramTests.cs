/*
 * Runs the built Program.exe under mono in a temporary folder per test and checks its exit code
 * and the end of update-result.txt. Folder writes a manifest signed by a freshly made RSA key and
 * starts the process. VerifyOnly covers refusals with --verify-only, where the program exits by
 * itself. ApplyUpdate presses Return on a dialog with xdotool until the process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// A folder of its own for each run of the real Program.exe under mono, so that
// update-result.txt, written beside the exe, is not shared. Its manifests are signed
// with a key made here, not the release key, so every run ends at the signature check.
class Folder
{
    public const string KeyId = "weltavio-release-1";
    /// <summary>
    /// CreateTempSubdirectory makes a new uniquely named folder, so each Folder instance gets its
    /// own directory.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// These paths are relative and resolve inside Dir because Start sets it as the working
    /// directory.
    /// </summary>
    public static readonly string[] Files = {
        "--manifest", "manifest.json", "--package", "Setup-9.0.0.exe", "--current", "1.0.0" };

    /// <summary>
    /// Padding adds trailing spaces after the JSON, so the file grows without changing the signed
    /// bytes; 128 * 1024 spaces push it past 131072 bytes.
    /// </summary>
    public Folder(string keyId = KeyId, int padding = 0)
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Program.exe"), Path.Combine(Dir, "Program.exe"));
        var signed = Encoding.UTF8.GetBytes(
            "{\"schema\":1,\"version\":\"9.0.0\",\"channel\":\"stable\",\"platform\":\"windows-x64\"}");
        using var rsa = RSA.Create(3072);
        var signature = rsa.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        File.WriteAllText(Path.Combine(Dir, "manifest.json"),
            "{\"algorithm\":\"rsa-pkcs1v15-sha256\",\"key_id\":\"" + keyId + "\",\"signed\":\""
            + Convert.ToBase64String(signed) + "\",\"signature\":\"" + Convert.ToBase64String(signature)
            + "\"}" + new string(' ', padding));
    }

    /// <summary>
    /// Throws if the program did not write the file.
    /// </summary>
    public string Result => File.ReadAllText(Path.Combine(Dir, "update-result.txt"));

    public Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = Dir };
        info.ArgumentList.Add("Program.exe");
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info);
    }

    public int Run(params string[] args)
    {
        using var process = Start(args);
        // Fails after 60 seconds, before ExitCode is read, because ExitCode throws while the
        // process is still running.
        Assert.True(process.WaitForExit(60 * 1000));
        return process.ExitCode;
    }
}

public class VerifyOnly
{
    [Theory]
    [InlineData(Folder.KeyId, 0, "Invalid update signature.")]
    [InlineData(Folder.KeyId, 128 * 1024, "Manifest too large.")]
    [InlineData("other-key-1", 0, "Unknown signing key.")]
    public void RefusesManifest(string keyId, int padding, string reason)
    {
        var folder = new Folder(keyId, padding);
        Assert.Equal(1, folder.Run(["--verify-only", .. Folder.Files]));
        // Only the tail is compared, after a space, so whatever the line starts with is ignored.
        Assert.EndsWith(" " + reason, folder.Result);
    }

    [Fact]
    public void RefusesArgumentWithoutValue()
    {
        var folder = new Folder();
        // --manifest comes last with no value after it.
        Assert.Equal(1, folder.Run("--verify-only", "--manifest"));
        Assert.EndsWith(" Missing argument.", folder.Result);
    }
}

public class ApplyUpdate
{
    [Fact]
    public void WarnsAndExitsOneWhenSignatureIsRefused()
    {
        var folder = new Folder();
        using var program = folder.Start([.. Folder.Files, "--app", "app.exe", "--pid", "1"]);
        bool shown = false;
        // Up to 60 rounds: wait one second for exit, then try to press Return in the dialog.
        for (int i = 0; i < 60 && !program.WaitForExit(1000); i++)
        {
            // The dialog takes keys only once it has focus.
            using var xdotool = Process.Start("xdotool",
                ["search", "--name", "ncelleme", "windowfocus", "--sync", "key", "Return"]);
            xdotool.WaitForExit();
            // Set once any xdotool run exits with 0, meaning a matching window was found and got
            // the key.
            shown |= xdotool.ExitCode == 0;
        }
        Assert.True(shown);
        // The loop can end after 60 rounds with the program still running; this catches that case.
        Assert.True(program.HasExited);
        Assert.Equal(1, program.ExitCode);
        Assert.EndsWith(" Invalid update signature.", folder.Result);
    }
}
