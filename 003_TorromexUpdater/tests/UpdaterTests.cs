/*
 * Runs the built updater as a child process and checks its exit codes and side effects, and also
 * tests two static helpers of UpdaterFlow directly. Run finds the executable beside the test
 * assembly and passes the arguments in order: setup path, app path, "-1", then the log path. The
 * end-to-end tests build their setup and app as shell scripts, so they return early on Windows.
 */
using System.Diagnostics;
using Xunit;

namespace Torromex.Updater.Tests;

public class UpdaterTests
{
    static string UpdaterExe()
    {
        var dir = Path.GetDirectoryName(typeof(UpdaterFlow).Assembly.Location)!;
        var exe = Path.Combine(dir, OperatingSystem.IsWindows() ? "Torromex.Updater.exe" : "Torromex.Updater");
        // Fails with the missing path when the build did not place the apphost beside the tests.
        Assert.True(File.Exists(exe), "apphost missing: " + exe);
        return exe;
    }

    static (int code, string output) Run(params string[] args)
    {
        var psi = new ProcessStartInfo(UpdaterExe()) { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // child while the test waits on it.
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000));
        return (p.ExitCode, output);
    }

    static string Script(string dir, string name, string body)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // The execute bit lets the updater start the script directly, with the shebang choosing
        // /bin/sh.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public void AppliesAnUpdateAndRelaunchesTheApp()
    {
        if (OperatingSystem.IsWindows()) return; // the stand-in setup and app are shell scripts
        var dir = Directory.CreateTempSubdirectory("updater-").FullName;
        var setup = Script(dir, "setup.sh", $"echo \"$@\" > \"{dir}/setup-args\"\nexit 0");
        var app = Script(dir, "app.sh", $"touch \"{dir}/app-started\"\nexit 0");
        var log = Path.Combine(dir, "run.log");

        var (code, _) = Run(setup, app, "-1", log);

        Assert.Equal(0, code);
        // The setup script records its arguments in setup-args, so this checks that /SILENT was
        // passed; app-started shows that the app was relaunched.
        Assert.Contains("/SILENT", File.ReadAllText(Path.Combine(dir, "setup-args")));
        Assert.True(File.Exists(Path.Combine(dir, "app-started")));
        // The alive flag is looked for beside the updater executable, not in the temp folder.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(UpdaterExe())!, "updater-alive.flag")));
        var text = File.ReadAllText(log);
        Assert.Contains("ExitCode=0", text);
        Assert.Contains("schtasks.exe", text); // the watchdog re-enable is attempted (and skipped off Windows)
    }

    [Fact]
    public void FailedSetupReturnsItsExitCode()
    {
        if (OperatingSystem.IsWindows()) return;
        var dir = Directory.CreateTempSubdirectory("updater-").FullName;
        var setup = Script(dir, "setup.sh", "exit 5");
        var app = Script(dir, "app.sh", "exit 0");

        var (code, _) = Run(setup, app, "-1", Path.Combine(dir, "run.log"));

        // The setup's exit code of 5 becomes the updater's own exit code.
        Assert.Equal(5, code);
    }

    [Fact]
    public void TooFewArgumentsExit87()
    {
        // A single argument is too few, and the updater exits with 87.
        Assert.Equal(87, Run("only-one").code);
    }

    [Theory]
    [InlineData(-1, false)]
    [InlineData(3, false)]
    [InlineData(7, false)]
    [InlineData(4, true)]
    public void TouchedTellsWhetherTheSetupChangedFiles(int code, bool touched)
    {
        // Of these rows, only code 4 counts as having touched files.
        Assert.Equal(touched, UpdaterFlow.Touched(code));
    }

    [Fact]
    public void MessageForIsSilentOnlyWhenAllWorked()
    {
        // A null message means silence, which happens only for code 0 with the app relaunched. The
        // question mark appears for code 5 without relaunch, but not for code 2 without relaunch
        // or code 5 with it.
        Assert.Null(UpdaterFlow.MessageFor(0, relaunched: true));
        Assert.NotNull(UpdaterFlow.MessageFor(0, relaunched: false));
        // a setup that touched files and left the app closed offers a reinstall
        Assert.Contains("؟", UpdaterFlow.MessageFor(5, relaunched: false));
        Assert.DoesNotContain("؟", UpdaterFlow.MessageFor(2, relaunched: false));
        Assert.DoesNotContain("؟", UpdaterFlow.MessageFor(5, relaunched: true));
    }
}
