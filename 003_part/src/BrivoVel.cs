/*
 * Sends a five-byte command to a named Windows printer as a raw spooler job, with one byte chosen
 * by a pin argument of "2" or "5". Main decodes and checks the printer name, opens a handle, then
 * makes the spooler calls in order: start document, start page, write, end page, end document.
 * Failures become exceptions, are printed to standard error and give exit code 1. On success the
 * job id is printed and 0 is returned.
 */
using System;
using System.Runtime.InteropServices;

public class BrivoVel
{
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool WritePrinter(IntPtr handle, byte[] data, int length, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool AbortPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(IntPtr handle);

    /// <summary>
    /// Fields are in the order of the level-1 document info that StartDocPrinter receives. The
    /// "RAW" type passes the bytes to the printer unchanged, and the null output means no output
    /// file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string name = "Norbeza cash drawer";
        [MarshalAs(UnmanagedType.LPWStr)] public string output = null;
        [MarshalAs(UnmanagedType.LPWStr)] public string type = "RAW";
    }

    /// <summary>
    /// Works because the imports set SetLastError, so the error code of the failed call just before
    /// is still available.
    /// </summary>
    static void Check(bool result)
    {
        if (!result)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }

    public static int Main(string[] args)
    {
        try
        {
            if (args.Length == 1 && args[0] == "--self-test")
            {
                Console.WriteLine("Pin 2: 1B-70-00-19-FA; pin 5: 1B-70-01-19-FA");
                return 0;
            }
            if (args.Length != 2 || (args[1] != "2" && args[1] != "5"))
                throw new ArgumentException("Printer and pin required");

            // Bad Base64 throws a FormatException, which the outer catch turns into exit code 1.
            string printer = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[0]));
            // The name is marshalled as a NUL-terminated string, so an embedded NUL would cut it
            // short.
            if (printer.Length == 0 || printer.Length > 512 || printer.IndexOf('\0') >= 0)
                throw new ArgumentException("Invalid printer name");

            // For example, "5" gives 1, which makes the bytes 1B-70-01-19-FA, as the self-test
            // prints.
            byte pinSelector = (byte)(args[1] == "5" ? 1 : 0);
            byte[] bytes = new byte[] { 0x1B, 0x70, pinSelector, 0x19, 0xFA };
            IntPtr printerHandle;
            Check(OpenPrinter(printer, out printerHandle, IntPtr.Zero));
            // True while a job has been started but not ended, so the finally block aborts it
            // instead of leaving it queued.
            bool started = false;
            try
            {
                int jobId = StartDocPrinter(printerHandle, 1, new DocInfo());
                Check(jobId != 0);
                started = true;
                Check(StartPagePrinter(printerHandle));
                int written;
                Check(WritePrinter(printerHandle, bytes, bytes.Length, out written));
                if (written != bytes.Length)
                    throw new Exception("Incomplete drawer command");
                Check(EndPagePrinter(printerHandle));
                Check(EndDocPrinter(printerHandle));
                // Cleared only after EndDocPrinter succeeds, so a finished job is never aborted.
                started = false;
                Console.WriteLine("QUEUED:" + jobId);
                return 0;
            }
            finally
            {
                if (started)
                    AbortPrinter(printerHandle);
                // Runs on both the success and failure paths, and its result is ignored.
                ClosePrinter(printerHandle);
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
