/*
 * Runs the BrivoVel executable as a child process and checks three things: its self-test text, the
 * raw bytes it queues for each pin into a spool folder found through SPOOL_DIR, and its refusals
 * of bad arguments.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using static StandIns;

[Collection("stand-ins")]
public class DrawerTests
{
    static readonly string BrivoVel = Exe("003_part", "BrivoVel");
    static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    static string Spool()
    {
        var spool = Temp();
        Directory.CreateDirectory(Path.Combine(spool, "Receipt printer"));
        Environment.SetEnvironmentVariable("SPOOL_DIR", spool);
        return Path.Combine(spool, "Receipt printer");
    }

    [Fact]
    public void SelfTestPrintsBothPinCommands()
    {
        Assert.Equal((0, "Pin 2: 1B-70-00-19-FA; pin 5: 1B-70-01-19-FA\n"), Printed(BrivoVel, "", "--self-test"));
    }

    [Fact]
    public void QueuesTheKickForEachPinAsARawJob()
    {
        var printer = Spool();
        foreach (var (pin, command) in new[] { ("2", "1B-70-00-19-FA"), ("5", "1B-70-01-19-FA") })
        {
            var (code, output) = Printed(BrivoVel, "", Base64("Receipt printer"), pin);
            Assert.Equal(0, code);
            Assert.StartsWith("QUEUED:", output);
            // Removing the 7-character "QUEUED:" prefix leaves the job file name inside the
            // printer folder. For example, "QUEUED:job1\n" gives "job1". The file's bytes are then
            // compared as hyphenated hex.
            Assert.Equal(command, BitConverter.ToString(File.ReadAllBytes(Path.Combine(printer, output.Trim()[7..]))));
        }
        Assert.Equal(2, Directory.GetFiles(printer).Length);
    }

    [Fact]
    public void RefusesBadArgumentsAndUnknownPrinters()
    {
        var printer = Spool();
        // The cases are a missing pin, pin 3, a name that is not base64, and a printer with no
        // folder under the spool directory. Each must exit with code 1.
        foreach (var args in new[] {
            new[] { Base64("Receipt printer") }, new[] { Base64("Receipt printer"), "3" },
            new[] { "not base64!", "2" }, new[] { Base64("Kitchen printer"), "2" } })
            Assert.Equal(1, Run(BrivoVel, "", args).Code);
        Assert.Empty(Directory.GetFiles(printer));
    }
}
