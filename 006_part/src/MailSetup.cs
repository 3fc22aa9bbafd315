/*
 * Shows a small Windows form that takes a mailbox password, saves it encrypted for the current
 * Windows user, and sends one connection-test email from the fixed mailbox to itself over SMTP on
 * port 587 with TLS. Main builds the controls and wires two handlers that share the local busy
 * flag: the click handler sets it while the send runs on a worker thread, and the closing handler
 * refuses to close while it is set. The result is shown in the status label and written as a small
 * JSON record next to the encrypted password.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class MailSetup
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // The folder resolves two directories above the executable's base directory;
        // CreateDirectory leaves an existing folder as it is.
        var folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "Norbeza-Quotes"));
        Directory.CreateDirectory(folder);
        var form = new Form
        {
            Text = "Norbeza - email setup and connection test",
            Width = 580,
            Height = 470,
            StartPosition = FormStartPosition.CenterScreen,
            TopMost = true
        };
        var intro = new Label { Left = 20, Top = 15, Width = 525, Height = 55, Text = "Enter the IONOS mailbox details. Save and test sends ONE clearly labelled connection-test email to sales@shop.example. It does not resend the unpaid quotes." };
        var emailLabel = new Label { Left = 20, Top = 80, Width = 500, Text = "Business email" };
        var email = new TextBox { Left = 20, Top = 105, Width = 515, Text = "sales@shop.example" };
        var passwordLabel = new Label { Left = 20, Top = 145, Width = 500, Text = "Mailbox password (not your IONOS account password)" };
        var password = new TextBox { Left = 20, Top = 170, Width = 515, UseSystemPasswordChar = true };
        var save = new Button { Left = 20, Top = 215, Width = 240, Height = 42, Text = "Save and send connection test" };
        var status = new Label { Left = 20, Top = 275, Width = 515, Height = 130, Text = "Enter your details above. Passwords are encrypted for this Windows account; never send them in chat." };
        var busy = false;
        form.FormClosing += (s, e) =>
        {
            if (busy)
            {
                // Keeping the form open lets the awaited send finish and write its result file.
                e.Cancel = true;
                status.Text = "Please wait for the connection test to finish before closing.";
            }
        };
        save.Click += async (s, e) =>
        {
            // The entered address must match the fixed mailbox, ignoring case and surrounding
            // spaces, or nothing is saved or sent.
            if (!String.Equals(email.Text.Trim(), "sales@shop.example", StringComparison.OrdinalIgnoreCase))
            {
                status.Text = "Use sales@shop.example, the authorised sender and recipient.";
                return;
            }
            if (String.IsNullOrWhiteSpace(password.Text))
            {
                status.Text = "Enter the mailbox password.";
                return;
            }
            var pw = password.Text;
            // Twelve hex characters of a new GUID tag the subject, body and result file, so a
            // received email can be matched to its record.
            var id = Guid.NewGuid().ToString("N").Substring(0, 12);
            // Set just before Send, so the catch can report "setup-failed" when the server was
            // never contacted and "unconfirmed" when delivery is unknown.
            var sendStarted = false;
            try
            {
                // The password is written before the send, so it stays stored even if the test
                // fails; only the same Windows user can decrypt it.
                File.WriteAllBytes(Path.Combine(folder, "mail-password.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), null, DataProtectionScope.CurrentUser));
                password.Clear();
                save.Enabled = false;
                busy = true;
                status.Text = "Settings saved. Connecting securely to IONOS...";
                await Task.Run(() =>
                {
                    // This changes the protocol setting for the whole process, not just this
                    // client.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (var msg = new MailMessage("sales@shop.example", "sales@shop.example"))
                    {
                        msg.Subject = "Norbeza POS - EMAIL CONNECTION TEST " + id;
                        msg.Body = "This is a connection test requested from Norbeza POS.\r\nTest reference: " + id + "\r\nNo quotes were marked paid or resent.\r\nTime: " + DateTimeOffset.Now.ToString("u");
                        using (var client = new SmtpClient("smtp.ionos.co.uk", 587))
                        {
                            client.EnableSsl = true;
                            // The timeout is in milliseconds, so 30000 is thirty seconds.
                            client.Timeout = 30000;
                            client.Credentials = new NetworkCredential("sales@shop.example", pw);
                            sendStarted = true;
                            client.Send(msg);
                        }
                    }
                });
                status.Text = "SUCCESS: IONOS accepted the test email. Check Inbox and Junk for EMAIL CONNECTION TEST " + id + ". Tell Codex whether it arrived so the quote reminder can be reviewed.";
                File.WriteAllText(Path.Combine(folder, "mail-connection-test.json"), "{\"status\":\"accepted\",\"id\":\"" + id + "\",\"at\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                // Exception texts could contain the password, so each occurrence is replaced
                // before being shown.
                if (!String.IsNullOrEmpty(pw)) message = message.Replace(pw, "[redacted]");
                if (ex.InnerException != null)
                {
                    var inner = ex.InnerException.Message;
                    if (!String.IsNullOrEmpty(pw)) inner = inner.Replace(pw, "[redacted]");
                    message += " " + inner;
                }
                status.Text = "TEST FAILED: " + message + " Do not send again until this result is reviewed.";
                File.WriteAllText(Path.Combine(folder, "mail-connection-test.json"), "{\"status\":\"" + (sendStarted ? "unconfirmed" : "setup-failed") + "\",\"id\":\"" + id + "\",\"at\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            }
            finally
            {
                pw = null;
                busy = false;
                // The button is not re-enabled, so each run of the form allows one test attempt
                // once input passes validation.
                save.Enabled = false;
            }
        };
        form.Controls.AddRange(new Control[] { intro, emailLabel, email, passwordLabel, password, save, status });
        Application.Run(form);
    }
}
