using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Runs Setup.exe's own Main on an STA thread and works its real controls, found by their text,
// each run with LocalApplicationData (XDG_DATA_HOME) in a new empty folder.
public class WizardTests
{
    internal static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static int RunWizard(string dataHome, Action<Form> user)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        int result = -1;
        Thread thread = new Thread(() => result = (int)Assembly.Load("Setup").EntryPoint.Invoke(null, null));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Form wizard = null;
        WaitUntil(() => (wizard = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Talretra Setup" && f.IsHandleCreated)) != null);
        user(wizard);
        Assert.True(thread.Join(TimeSpan.FromSeconds(30)), "the wizard did not close");
        return result;
    }

    private static void WaitUntil(Func<bool> condition)
    {
        DateTime end = DateTime.Now.AddSeconds(60);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(50);
        }
    }

    private static Control Find(Control parent, string text)
    {
        return Find(parent, control => control.Text == text);
    }

    private static Control Find(Control parent, Func<Control, bool> match)
    {
        foreach (Control child in parent.Controls)
        {
            if (match(child)) return child;
            Control found = Find(child, match);
            if (found != null) return found;
        }
        return null;
    }

    private static T OnScreen<T>(Form wizard, Func<T> read)
    {
        return (T)wizard.Invoke(read);
    }

    private static bool Shows(Form wizard, string text)
    {
        return OnScreen(wizard, () => Find(wizard, text) != null);
    }

    /// <summary>Clicks the enabled control with this text on the current page, as a mouse click does.</summary>
    private static void Press(Form wizard, string text)
    {
        WaitUntil(() => OnScreen(wizard, () => Find(wizard, text)?.Enabled == true));
        wizard.Invoke(new Action(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Find(wizard, text), new object[] { EventArgs.Empty })));
    }

    private static bool IsTicked(Form wizard, string text)
    {
        return OnScreen(wizard, () => ((CheckBox)Find(wizard, text)).Checked);
    }

    private static string LogFile(string dataHome)
    {
        return File.ReadAllText(Directory.GetFiles(Path.Combine(dataHome, "Talretra", "Logs"), "setup-*.log").Single());
    }

    [Fact]
    public void CancelOnTheWelcomePageClosesAndMainReturnsOne()
    {
        Assert.Equal(1, RunWizard(NewFolder(), wizard => Press(wizard, "Cancel")));
    }

    [Fact]
    public void InstallWithTheChosenOptionsReturnsZero()
    {
        string dataHome = NewFolder();
        int code = RunWizard(dataHome, wizard =>
        {
            Press(wizard, "Next");
            Press(wizard, "Back");
            Press(wizard, "Next");
            Press(wizard, "Enable the independent remote recovery agent");
            Press(wizard, "Next");
            Assert.False(IsTicked(wizard, "Replace an existing Talretra installation"));
            Press(wizard, "Back");
            Assert.False(IsTicked(wizard, "Enable the independent remote recovery agent"));
            Press(wizard, "Next");
            Press(wizard, "Install");
            WaitUntil(() => Shows(wizard, "Close"));
            Assert.True(Shows(wizard, "Talretra is installed"));
            Press(wizard, "Close");
        });
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(dataHome, "TerraceDSP", "install-terrace-windows-payload.ps1")));
        string log = LogFile(dataHome);
        Assert.Contains("Recovery agent skipped: True", log);
        Assert.Contains("Installer process exit code: 0", log);
    }

    [Fact]
    public void FailedInstallKeepsTheTemporaryFilesAndReturnsOne()
    {
        string dataHome = NewFolder();
        Directory.CreateDirectory(Path.Combine(dataHome, "TerraceDSP"));
        int code = RunWizard(dataHome, wizard =>
        {
            Press(wizard, "Next");
            Press(wizard, "Next");
            Assert.True(IsTicked(wizard, "Replace an existing Talretra installation"));
            Press(wizard, "Replace an existing Talretra installation");
            Press(wizard, "Install");
            WaitUntil(() => Shows(wizard, "Close"));
            Assert.True(Shows(wizard, "Installation failed"));
            Assert.Contains("Installer process exit code: 1", OnScreen(wizard, () => Find(wizard, control => control is TextBox).Text));
            Press(wizard, "Close");
        });
        Assert.Equal(1, code);
        string log = LogFile(dataHome);
        Assert.Contains("Installer process exit code: 1", log);
        string staging = Regex.Match(log, @"Temporary files: (.+?)\r?\n").Groups[1].Value;
        Assert.True(Directory.Exists(staging), staging);
        Directory.Delete(staging, true);
    }
}
