using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Runs SetupConsole.exe as its users do, `mono SetupConsole.exe`, with LocalApplicationData
// (XDG_DATA_HOME) and the temp folder (TMPDIR) in new empty folders.
public class ConsoleTests
{
    private readonly string dataHome = WizardTests.NewFolder();
    private readonly string temp = WizardTests.NewFolder();

    private int Run(string path, out string output, out string error)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", "SetupConsole.exe");
        info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        info.EnvironmentVariables["TMPDIR"] = temp;
        info.EnvironmentVariables["PATH"] = path;
        using (Process process = Process.Start(info))
        {
            var errorRead = process.StandardError.ReadToEndAsync();
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            error = errorRead.Result;
            Assert.Empty(Directory.GetFileSystemEntries(temp));
            return process.ExitCode;
        }
    }

    [Fact]
    public void InstallsThenReplaces()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        string output, error;
        Assert.Equal(0, Run(path, out output, out error));
        Assert.True(File.Exists(Path.Combine(dataHome, "TerraceDSP", "install-terrace-windows-payload.ps1")));
        Assert.Contains("Replacing existing installation: False", output);
        Assert.Equal(0, Run(path, out output, out error));
        Assert.Contains("Replacing existing installation: True", output);
    }

    [Fact]
    public void WithoutPowerShellItFailsOnItsOwn()
    {
        string path = string.Join(":", Environment.GetEnvironmentVariable("PATH").Split(':').Where(folder => !File.Exists(Path.Combine(folder, "powershell.exe"))));
        string output, error;
        Assert.Equal(1, Run(path, out output, out error));
        Assert.Contains("Talretra Setup failed:", error);
    }
}
