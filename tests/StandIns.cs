using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MimeKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns> { }

/// <summary>
/// Starts Xvfb and the stand-in mail server and trial service once for all tests, and runs the built
/// programs under mono as the POS calls them: arguments, standard input, output and exit code.
/// </summary>
public sealed class StandIns : IDisposable
{
    public const string Password = "stand-in mailbox password";
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Quotes = Path.Combine(Root, "out", "Norbeza-Quotes");
    public static readonly string PasswordFile = Path.Combine(Quotes, "mail-password.bin");
    public static readonly string Mail = Temp(), TrialLog = Path.Combine(Temp(), "trial.log");
    readonly Process[] servers;

    public StandIns()
    {
        Environment.SetEnvironmentVariable("DISPLAY", ":57");
        Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", Path.Combine(Root, "stubs", "build"));
        // Like the POS's console, the programs' locale is not UTF-8.
        Environment.SetEnvironmentVariable("LC_ALL", "C");
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "stubs", "registry"));
        Directory.CreateDirectory(Quotes);
        File.Delete("/tmp/.X57-lock");
        if (File.Exists("/tmp/.X11-unix/X57")) File.Delete("/tmp/.X11-unix/X57");
        servers = new[] {
            Start("Xvfb", null, ":57", "-noreset", "-screen", "0", "1024x768x24"),
            Start("/usr/bin/python3", null, Path.Combine(Root, "stubs", "mailserver.py"), Password, Mail),
            Start("/usr/bin/python3", null, Path.Combine(Root, "stubs", "trialservice.py"), TrialLog) };
        Assert.Equal("listening", servers[1].StandardOutput.ReadLine());
        Assert.Equal("listening", servers[2].StandardOutput.ReadLine());
        WaitFor(() => File.Exists("/tmp/.X11-unix/X57"));
    }

    public void Dispose()
    {
        foreach (var server in servers) { server.Kill(); server.WaitForExit(); }
    }

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "Norbeza.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));

    public static string Temp() => Directory.CreateTempSubdirectory("norbeza-test-").FullName;

    public static string Exe(string part, string program) => Path.Combine(Root, "out", "bin", part, program + ".exe");

    public static Process Start(string file, string home, params string[] args)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        if (home != null) info.Environment["HOME"] = home;
        return Process.Start(info);
    }

    /// <summary>Runs a program under mono with the given standard input and waits for its exit.</summary>
    public static (int Code, string Out, string Err) Run(string exe, string input, params string[] args) =>
        Finish(Start("mono", null, new[] { exe }.Concat(args).ToArray()), input);

    /// <summary>Runs a program and gives its exit code and standard output.</summary>
    public static (int, string) Printed(string exe, string input, params string[] args)
    {
        var (code, output, _) = Run(exe, input, args);
        return (code, output);
    }

    /// <summary>Runs a program and gives its exit code and standard error.</summary>
    public static (int, string) Failed(string exe, string input, params string[] args)
    {
        var (code, _, error) = Run(exe, input, args);
        return (code, error);
    }

    public static (int Code, string Out, string Err) Finish(Process process, string input = "")
    {
        using (process)
        {
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(60000)) { process.Kill(true); Assert.Fail(process.StartInfo.FileName + " did not exit"); }
            return (process.ExitCode, output.Result, error.Result);
        }
    }

    public static void WaitFor(Func<bool> condition, int milliseconds = 30000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out");
            Thread.Sleep(100);
        }
    }

    /// <summary>Whether a window has finished writing a file, so that it can be closed.</summary>
    public static bool Written(string file) => File.Exists(file) && new FileInfo(file).Length > 0;

    /// <summary>Sends keys or text with xdotool to the window that has the focus.</summary>
    public static void Xdo(params string[] args) => Assert.Equal(0, Finish(Start("xdotool", null, args)).Code);

    /// <summary>Starts a program's window and waits until it is shown.</summary>
    public static Process Window(string exe, string title, string home = null)
    {
        var window = Start("mono", home, exe);
        Shown(title);
        return window;
    }

    /// <summary>Waits until a window with the title is shown; xdotool exits 1 when another window closes
    /// while it searches, so it searches again.</summary>
    public static void Shown(string title)
    {
        WaitFor(() => Finish(Start("xdotool", null, "search", "--onlyvisible", "--name", title)).Code == 0);
        Thread.Sleep(1000);
    }

    /// <summary>Saves a mailbox password through a QuoteMail setup window, as the shop owner would.</summary>
    public static void SavePassword(string password)
    {
        File.Delete(PasswordFile);
        using var window = Window(Exe("005_part", "QuoteMail"), "Norbeza quote email setup");
        Xdo("type", password);
        Xdo("key", "Tab", "space");
        WaitFor(() => Written(PasswordFile));
        window.Kill();
    }

    /// <summary>The messages the stand-in mail server accepted since the last call.</summary>
    public static MimeMessage[] Delivered()
    {
        var files = Directory.GetFiles(Mail);
        var messages = files.Select(file => MimeMessage.Load(file)).ToArray();
        foreach (var file in files) File.Delete(file);
        return messages;
    }
}
