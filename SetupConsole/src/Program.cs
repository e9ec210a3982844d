using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;

internal static class Program
{
    private const string PayloadResource = "TerraceDSP.Payload.zip";

    private static int Main()
    {
        // A GUID-named folder keeps concurrent runs apart, since ExtractToDirectory throws when a
        // target file exists.
        var temp = Path.Combine(Path.GetTempPath(), "Talretra-Setup-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(temp);
            var payloadPath = Path.Combine(temp, "Talretra-Payload.zip");
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource))
            {
                if (input == null) throw new InvalidOperationException("Embedded Talretra payload is missing.");
                using (var output = File.Create(payloadPath)) input.CopyTo(output);
            }

            var extractDir = Path.Combine(temp, "payload");
            ZipFile.ExtractToDirectory(payloadPath, extractDir);
            var script = Path.Combine(
                extractDir,
                "TerraceDSP",
                "install-terrace-windows-payload.ps1");
            if (!File.Exists(script)) throw new FileNotFoundException("Talretra payload installer is missing.", script);

            var installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TerraceDSP");
            // An existing per-user install folder is the only trigger for asking the script to
            // replace it.
            var replace = Directory.Exists(installDir);
            var arguments = "-NoLogo -NoProfile -ExecutionPolicy Bypass -File " +
                Quote(script) + " -AllowTestSignedDriver" +
                (replace ? " -ReplaceExisting" : "");
            var psi = new ProcessStartInfo("powershell.exe", arguments);
            psi.UseShellExecute = false;
            using (var process = Process.Start(psi))
            {
                if (process == null) throw new InvalidOperationException("PowerShell installer could not be started.");
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    Console.Error.WriteLine("Talretra installation failed with exit code " + process.ExitCode + ".");
                }
                // The script's exit code passes through unchanged, and setup's own failures return
                // 1, which the script can also return.
                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Talretra Setup failed: " + ex.Message);
            return 1;
        }
        finally
        {
            // Cleanup errors are swallowed so they never replace the exit code chosen in try or
            // catch.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, recursive: true); } catch { }
        }
    }

    private static string Quote(string value)
    {
        // Backslash-escapes inner quotes, so a"b becomes "a\"b".
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}
