/*
 * Runs in one of two modes: with "--send" it reads a reminder body from standard input and emails
 * it over authenticated SMTP, and otherwise it opens a small window where the mailbox password is
 * entered and saved. Both modes use the same password file in a folder two levels above the
 * executable's directory, so the window must save a password before a send can succeed. The
 * password is encrypted with Windows DPAPI for the current user, so only that Windows account can
 * decrypt it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal class QuoteMail
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "Norbeza-Quotes"));
            // Creating a folder that already exists does nothing, so repeated runs are harmless.
            Directory.CreateDirectory(folder);
            string passwordFile = Path.Combine(folder, "mail-password.bin");
            if (args.Length > 0 && args[0] == "--send")
            {
                if (!File.Exists(passwordFile))
                    throw new Exception("Business email setup is incomplete.");
                // Unprotect throws if the file was encrypted under another Windows account; the
                // outer catch turns that into exit code 1.
                string password = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(passwordFile), null, DataProtectionScope.CurrentUser));
                Console.InputEncoding = Encoding.UTF8;
                // Blocks until the calling process closes standard input.
                string body = Console.In.ReadToEnd();
                using (MailMessage message = new MailMessage("sales@shop.example", "sales@shop.example"))
                {
                    message.Subject = "Norbeza POS: unpaid quote reminder";
                    message.Body = body;
                    using (SmtpClient client = new SmtpClient("smtp.ionos.co.uk", 587))
                    {
                        // This sets the protocol for the whole process and must happen before
                        // Send.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        client.EnableSsl = true;
                        // The timeout is in milliseconds, so this is 30 seconds.
                        client.Timeout = 30000;
                        client.Credentials = new NetworkCredential("sales@shop.example", password);
                        client.Send(message);
                    }
                }
                // "SENT" on standard output with exit code 0 is the success signal; failures print
                // their message to standard error and return 1.
                Console.WriteLine("SENT");
                return 0;
            }
            Application.EnableVisualStyles();
            Form form = new Form { Text = "Norbeza quote email setup", Width = 500, Height = 300, StartPosition = FormStartPosition.CenterScreen };
            Label label = new Label { Left = 20, Top = 20, Width = 440, Height = 85, Text = "Send daily unpaid-quote reminders from and to sales@shop.example using IONOS.\nEnter this mailbox's password below. It is encrypted for your Windows account and is never stored in the chat." };
            TextBox passwordBox = new TextBox { Left = 20, Top = 115, Width = 440, UseSystemPasswordChar = true };
            Button save = new Button { Left = 20, Top = 155, Width = 210, Height = 40, Text = "Save email connection" };
            Label status = new Label { Left = 20, Top = 205, Width = 440, Height = 40 };
            save.Click += delegate {
                try
                {
                    // Whitespace-only input is rejected, so an existing password file is not
                    // overwritten with it.
                    if (string.IsNullOrWhiteSpace(passwordBox.Text)) { status.Text = "Enter the mailbox password."; return; }
                    File.WriteAllBytes(passwordFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(passwordBox.Text), null, DataProtectionScope.CurrentUser));
                    // The box is cleared only after a successful write, so the plaintext does not
                    // stay in the form.
                    passwordBox.Clear();
                    status.Text = "Saved securely. Delivery will be tested at the next reminder run.";
                }
                catch { status.Text = "Could not save email settings."; }
            };
            form.Controls.AddRange(new Control[] { label, passwordBox, save, status });
            Application.Run(form);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
