/*
 * Emails standard-input text to one of two allowed recipients through an authenticated TLS SMTP
 * session, optionally attaching a report file. Main checks the arguments, decrypts the stored
 * password and reads the body, then builds and sends the message. Exit codes: 0 once Send returns,
 * 2 for rejected arguments or attachment paths, 3 for an unreadable credential, and 1 for any
 * other exception.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;

internal class DailyMail
{
    private static int Main(string[] args)
    {
        string password = null;
        try
        {
            // Exactly two arguments are required: the recipient, which must match one of the two
            // fixed addresses, and an attachment path, which may be empty to send no attachment.
            if (args.Length != 2 || (args[0] != "sales@shop.example" && args[0] != "owner@shop.example")) return 2;
            // The root is two directories above the executable's folder, and both the credential
            // file and the reports folder are found from it.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
            try
            {
                // Decryption with CurrentUser scope succeeds only for the Windows account that
                // protected the file, and any read or decrypt failure becomes exit code 3.
                byte[] stored = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(root, "Norbeza-Quotes", "mail-password.bin")), null, DataProtectionScope.CurrentUser);
                password = Encoding.UTF8.GetString(stored);
            }
            catch
            {
                Console.Error.WriteLine("NOT_SENT_CREDENTIAL");
                return 3;
            }
            Console.InputEncoding = Encoding.UTF8;
            string body = Console.In.ReadToEnd();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (MailMessage message = new MailMessage("sales@shop.example", args[0]))
            {
                message.Subject = body.StartsWith("NORBEZA LOW-STOCK ALERT")
                    ? "Norbeza low-stock alert"
                    : "Norbeza daily report: unpaid quotes and stock review";
                message.Body = body;
                message.BodyEncoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(args[1]))
                {
                    string fullPath = Path.GetFullPath(args[1]);
                    // The trailing separator stops a sibling folder such as "Norbeza-Reports2"
                    // from passing the prefix check below.
                    string reportsLocation = Path.GetFullPath(Path.Combine(root, "Norbeza-Reports")) + Path.DirectorySeparatorChar;
                    string extension = Path.GetExtension(fullPath).ToLowerInvariant();
                    // Because the extension is lowercased first, a file such as a.CSV is accepted,
                    // while any path outside the reports folder is refused before anything is
                    // sent.
                    if (!fullPath.StartsWith(reportsLocation, StringComparison.OrdinalIgnoreCase) ||
                        (extension != ".csv" && extension != ".xlsx"))
                        return 2;
                    message.Attachments.Add(new Attachment(fullPath));
                    // For a file such as x.csv, the workbook x.xlsx beside it is also attached if
                    // it exists.
                    if (extension == ".csv")
                    {
                        string workbook = Path.ChangeExtension(fullPath, ".xlsx");
                        if (File.Exists(workbook))
                            message.Attachments.Add(new Attachment(workbook, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
                    }
                }
                using (SmtpClient client = new SmtpClient("smtp.ionos.co.uk", 587))
                {
                    client.EnableSsl = true;
                    client.Timeout = 30000;
                    client.Credentials = new NetworkCredential("sales@shop.example", password);
                    client.Send(message);
                }
            }
            // This is printed once Send returns without throwing, which means the server accepted
            // the message but does not confirm delivery.
            Console.WriteLine("ACCEPTED");
            return 0;
        }
        catch
        {
            Console.Error.WriteLine("SMTP_UNCONFIRMED");
            return 1;
        }
        finally
        {
            password = null;
        }
    }
}
