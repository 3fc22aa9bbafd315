/*
 * Sends one email from the command line: the first argument must equal a fixed address and becomes
 * the recipient, stdin becomes the UTF-8 body, and a non-empty second argument names a PDF under
 * the email-images folder. Exit codes: 0 accepted, 1 other failure, 2 bad arguments or attachment,
 * 3 unreadable credential.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;

internal class QuoteImageMail
{
    private static int Main(string[] args)
    {
        string password = null;
        try
        {
            if (args.Length != 2 || args[0] != "sales@norbeza.example")
            {
                return 2;
            }

            // Two levels above the executable's base directory; the password file and the allowed
            // attachment folder are both resolved from here.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
            try
            {
                byte[] protectedPassword = File.ReadAllBytes(Path.Combine(root, "Norbeza-Quotes", "mail-password.bin"));
                // DPAPI with CurrentUser scope means only the Windows user who protected the file
                // can unprotect it; any read or decrypt failure becomes exit code 3.
                password = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedPassword, null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                Console.Error.WriteLine("NOT_SENT_CREDENTIAL");
                return 3;
            }

            Console.InputEncoding = Encoding.UTF8;
            string body = Console.In.ReadToEnd();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            using (MailMessage message = new MailMessage("sales@norbeza.example", args[0]))
            {
                message.Subject = "Norbeza quote PDF";
                message.Body = body;
                message.BodyEncoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(args[1]))
                {
                    string imagePath = Path.GetFullPath(args[1]);
                    string allowedRoot = Path.GetFullPath(Path.Combine(
                        root,
                        "Norbeza-Quotes",
                        "email-images")) + Path.DirectorySeparatorChar;
                    string extension = Path.GetExtension(imagePath).ToLowerInvariant();
                    // GetFullPath has already collapsed any ".." segments, so the prefix test sees
                    // the resolved location.
                    if (!imagePath.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase) ||
                        extension != ".pdf")
                    {
                        return 2;
                    }

                    message.Attachments.Add(new Attachment(imagePath, "application/pdf"));
                }

                using (SmtpClient client = new SmtpClient("smtp.ionos.co.uk", 587))
                {
                    client.EnableSsl = true;
                    client.Timeout = 30000;
                    client.Credentials = new NetworkCredential("sales@norbeza.example", password);
                    client.Send(message);
                }
            }

            Console.WriteLine("ACCEPTED");
            return 0;
        }
        catch
        {
            // Any exception after the credential step, including a send failure or the 30-second
            // timeout, ends here with exit code 1.
            Console.Error.WriteLine("SMTP_UNCONFIRMED");
            return 1;
        }
        finally
        {
            password = null;
        }
    }
}
