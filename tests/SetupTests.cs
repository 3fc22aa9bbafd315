/*
 * Runs the Setup executable in its test modes and its dialog. It checks that extraction only fills
 * a new folder, and that an upgrade moves a recognised install aside into a ".previous-*" sibling.
 * It also checks that linked or running installs are left untouched, and that the dialog installs
 * nothing whether it is cancelled or refused by the trial request.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static StandIns;

[Collection("stand-ins")]
public class SetupTests
{
    static readonly string Setup = Exe("001_part", "Setup");

    /// <summary>
    /// Builds a folder that Setup treats as an existing install: an executable plus the host script
    /// under resources, each containing the text "old".
    /// </summary>
    static string OldInstall()
    {
        var folder = Path.Combine(Temp(), "Norbeza Takeaway POS");
        Directory.CreateDirectory(Path.Combine(folder, "resources"));
        File.WriteAllText(Path.Combine(folder, "RetailPOS.exe"), "old");
        File.WriteAllText(Path.Combine(folder, "resources", "norbeza-takeaway-host.cjs"), "old");
        return folder;
    }

    [Fact]
    public void ExtractTestUnpacksThePayloadIntoANewFolderOnly()
    {
        var folder = Path.Combine(Temp(), "new");
        Assert.Equal(0, Run(Setup, "", "--extract-test", folder).Code);
        Assert.True(File.Exists(Path.Combine(folder, "NorbezaTakeawayPOS.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "resources", "norbeza-takeaway-host.cjs")));

        // A second extraction into the folder the first run just filled is refused with this
        // message.
        Assert.Equal((1, "Destination is not a recognised Takeaway installation.\n"), Failed(Setup, "", "--extract-test", folder));
    }

    [Fact]
    public void UpgradeTestReplacesARecognisedInstallAndKeepsThePreviousOne()
    {
        var folder = OldInstall();
        Assert.Equal(0, Run(Setup, "", "--upgrade-test", folder).Code);
        Assert.True(File.Exists(Path.Combine(folder, "NorbezaTakeawayPOS.exe")));
        Assert.False(File.Exists(Path.Combine(folder, "RetailPOS.exe")));
        // Exactly one backup folder must exist beside the install, and it must still hold the old
        // executable.
        var previous = Directory.GetDirectories(Path.GetDirectoryName(folder), "Norbeza Takeaway POS.previous-*").Single();
        Assert.Equal("old", File.ReadAllText(Path.Combine(previous, "RetailPOS.exe")));
    }

    [Fact]
    public void UpgradeTestRefusesUnrecognisedLinkedAndRunningInstalls()
    {
        var unrecognised = Temp();
        File.WriteAllText(Path.Combine(unrecognised, "notes.txt"), "");
        Assert.Equal((1, "Destination is not a recognised Takeaway installation.\n"), Failed(Setup, "", "--upgrade-test", unrecognised));

        var linked = Path.Combine(Temp(), "linked");
        File.CreateSymbolicLink(linked, OldInstall());
        Assert.Equal((1, "Linked installation folders are not supported.\n"), Failed(Setup, "", "--upgrade-test", linked));

        var running = OldInstall();
        // A process started from inside the install folder makes that install count as running.
        File.Copy("/bin/sleep", Path.Combine(running, "sleep"));
        using var app = Process.Start(Path.Combine(running, "sleep"), "60");
        var refused = Failed(Setup, "", "--upgrade-test", running);
        // The process is killed before any assertion, so a failing check cannot leave it running
        // for its 60 seconds.
        app.Kill();
        Assert.Equal((1, "Close Norbeza Takeaway POS before updating.\n"), refused);
        // A refused upgrade leaves the old files in place and creates no backup folder.
        Assert.True(File.Exists(Path.Combine(running, "RetailPOS.exe")));
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(running), "*.previous-*"));
    }

    [Fact]
    public void InstallDialogCancelWritesNothing()
    {
        var home = Temp();
        // The temporary folder is passed as the dialog's home directory, so anything the install
        // writes would show up there.
        var dialog = Window(Setup, "Norbeza Takeaway POS Setup", home);
        Xdo("key", "Tab", "Return");
        Assert.Equal(0, Finish(dialog).Code);
        Assert.Empty(Directory.GetFileSystemEntries(home));
    }

    [Fact]
    public void InstallDialogOkShowsTheTrialRefusalAndInstallsNothing()
    {
        var home = Temp();
        File.Delete(TrialLog);
        var dialog = Window(Setup, "Norbeza Takeaway POS Setup", home);
        Xdo("key", "Return");
        Shown("Setup could not complete");
        // Pressing OK sends one trial request, which is logged with a 64-hex-digit machine id. The
        // next Return dismisses the error, and the run then exits with code 1.
        Assert.Matches(new Regex("^POST /licensing/device/trial \\{\"machine\":\"[0-9a-f]{64}\"\\}\n$"), File.ReadAllText(TrialLog));
        Xdo("key", "Return");
        Assert.Equal(1, Finish(dialog).Code);
        Assert.False(Directory.Exists(Path.Combine(home, ".local", "share", "Programs", "Norbeza Takeaway POS")));
    }
}
