/*
 * Unpacks an embedded zip archive into a per-user program folder, either as a fresh install or as
 * an upgrade of an existing one. The two test switches take an explicit destination and skip the
 * confirmation prompt, trial registration and desktop shortcut. A fresh interactive install first
 * registers a trial by posting a hashed machine identity, so a network failure stops setup before
 * any file is written. An upgrade extracts into a sibling temporary folder, then renames folders
 * to swap it in and keeps the old copy. Any exception ends with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;

internal class Setup
{
    [STAThread]
    static int Main(string[] args)
    {
        try {
            // Both test modes need exactly two arguments; the upgrade test also sets the
            // extract-test flag, so it skips the same interactive and network steps.
            bool isUpgradeTest = args.Length == 2 && args[0] == "--upgrade-test";
            bool isExtractTest = isUpgradeTest || (args.Length == 2 && args[0] == "--extract-test");
            string destination = isExtractTest ? Path.GetFullPath(args[1]) : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Norbeza Takeaway POS");
            bool confirmed = isExtractTest || System.Windows.Forms.MessageBox.Show(
                "Install Norbeza Takeaway POS to:\n" + destination +
                "\n\nNew installs include a seven-day free trial and require internet access. Existing Takeaway installs are upgraded after you close the app; the previous application folder is retained. Shop data and licences in your separate Windows user profile are preserved. New stores start with an empty menu.",
                "Norbeza Takeaway POS Setup",
                System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.OK;
            if (!confirmed) return 0;
            // An existing but empty folder is treated as a fresh install.
            bool existing = Directory.Exists(destination) && Directory.GetFileSystemEntries(destination).Length > 0;
            // A non-empty destination is accepted only if it holds the host script and either
            // executable name; the plain extract test refuses every non-empty folder, so only the
            // upgrade test reaches the swap.
            if (existing && ((isExtractTest && !isUpgradeTest) ||
                !File.Exists(Path.Combine(destination, "resources", "norbeza-takeaway-host.cjs")) ||
                (!File.Exists(Path.Combine(destination, "RetailPOS.exe")) &&
                !File.Exists(Path.Combine(destination, "NorbezaTakeawayPOS.exe")))))
                throw new Exception("Destination is not a recognised Takeaway installation.");
            if (Directory.Exists(destination) &&
                (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("Linked installation folders are not supported.");
            // The separator appended to destination stops a sibling folder such as "App2" from
            // matching "App"; processes whose module path cannot be read are skipped.
            if (existing)
                foreach (var running in Process.GetProcesses())
                    using (running) {
                        string path = null;
                        try { path = running.MainModule.FileName; } catch {}
                        if (path != null && path.StartsWith(destination + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException(
                                "Close Norbeza Takeaway POS before updating.");
                    }
            // Extracting beside the live folder leaves it untouched until extraction and
            // verification succeed.
            string target = existing ? destination + ".update-" + Guid.NewGuid().ToString("N") : destination;

            // GetResponse throws on any non-success HTTP status, which aborts setup here.
            if (!isExtractTest && !existing) {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey
                    .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                string guid = (string)key.GetValue("MachineGuid");
                key.Close();
                if (String.IsNullOrEmpty(guid)) throw new Exception("Unable to read this PC identity.");
                string machine;
                // The value sent is the lowercase hex SHA-256 of a fixed prefix plus the
                // lowercased GUID: 32 bytes become 64 hex characters once BitConverter's dashes
                // are removed.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    machine = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                        "norbeza-pos-machine-v1:" + guid.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                    "https://licensing-service.example/licensing/device/trial");
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 15000;
                // The machine value holds only hex digits, so building the JSON by concatenation
                // needs no escaping.
                var payload = System.Text.Encoding.UTF8.GetBytes("{\"machine\":\"" + machine + "\"}");
                request.ContentLength = payload.Length;
                using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                using (var response = request.GetResponse()) {}
            }

            Directory.CreateDirectory(target);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    string output = Path.GetFullPath(Path.Combine(target, entry.FullName));
                    // An entry such as "../x" resolves outside target and aborts the whole
                    // install.
                    if (!output.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Invalid archive path.");
                    // Entries with an empty Name are directory entries whose FullName ends in a
                    // slash.
                    if (entry.Name == "") Directory.CreateDirectory(output);
                    else {
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        // Overwrite is off, so a duplicate entry name in the archive throws
                        // instead of replacing a file.
                        entry.ExtractToFile(output, false);
                    }
                }
            // Only the newer executable name counts as success, even though an existing install
            // may hold either name.
            if (!File.Exists(Path.Combine(target, "NorbezaTakeawayPOS.exe")))
                throw new Exception("Installation verification failed.");
            if (existing) {
                // The timestamp plus GUID gives every retained copy a unique name.
                string previous = destination + ".previous-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") +
                    "-" + Guid.NewGuid().ToString("N");
                Directory.Move(destination, previous);
                // If the new folder cannot be moved in, the old one is moved back before
                // rethrowing; the extracted folder stays on disk.
                try { Directory.Move(target, destination); }
                catch { Directory.Move(previous, destination); throw; }
            }
            if (!isExtractTest) {
                // The shortcut is created through the WScript.Shell COM object with late binding.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic link = shell.CreateShortcut(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Norbeza Takeaway POS.lnk"));
                link.TargetPath = Path.Combine(destination, "NorbezaTakeawayPOS.exe");
                link.WorkingDirectory = destination;
                link.Save();
                System.Windows.Forms.MessageBox.Show(
                    "Installed. Open Norbeza Takeaway POS from your desktop. Existing shop data and licences are retained. For a new store, create your administrator, review taxes, and select the printer.",
                    "Installation complete");
            }
            return 0;
        } catch (Exception ex) {
            // Only a run with no arguments shows a dialog; any arguments, including unrecognised
            // ones, send the message to standard error.
            if (args.Length == 0)
                System.Windows.Forms.MessageBox.Show(ex.Message, "Setup could not complete");
            else
                Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
