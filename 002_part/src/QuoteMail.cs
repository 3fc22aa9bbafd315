/*
 * Works as either a console mail sender or a setup window, depending on the first argument. With
 * --send or --check, it decrypts a password file kept in a folder two levels above the executable;
 * --send then mails standard input over SMTP on port 587. Without those arguments, it shows a form
 * that writes that same file, so setup must run first. Exit code 0 means success; 1 means an
 * exception whose message went to standard error.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
class QuoteMail {
  [STAThread]
  static int Main(string[] args) {
    try {
      string sharedFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "Norbeza-Quotes"));
      Directory.CreateDirectory(sharedFolder);
      string passwordFile = Path.Combine(sharedFolder, "mail-password.bin");
      if (args.Length > 0 && (args[0] == "--send" || args[0] == "--check")) {
        if (!File.Exists(passwordFile)) throw new Exception("Business email setup is incomplete.");
        // CurrentUser scope means only the Windows account that saved the file can decrypt it; any
        // other account throws here, so --check confirms access without sending.
        string password = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(passwordFile), null, DataProtectionScope.CurrentUser));
        if (args[0] == "--check") { Console.WriteLine("CREDENTIAL_ACCESS_OK"); return 0; }
        Console.InputEncoding = Encoding.UTF8;
        // ReadToEnd returns only after the caller closes standard input.
        string body = Console.In.ReadToEnd();
        using (MailMessage message = new MailMessage("sales@shop-mailbox.example", "sales@shop-mailbox.example")) {
          message.Subject = "Norbeza POS: unpaid quote reminder";
          message.Body = body;
          using (SmtpClient smtp = new SmtpClient("smtp.ionos.co.uk", 587)) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            smtp.EnableSsl = true;
            // Timeout is in milliseconds, so 30000 is 30 seconds.
            smtp.Timeout = 30000;
            smtp.Credentials = new NetworkCredential("sales@shop-mailbox.example", password);
            smtp.Send(message);
          }
        }
        Console.WriteLine("SENT");
        return 0;
      }
      Application.EnableVisualStyles();
      Form form = new Form{Text="Norbeza quote email setup", Width=500, Height=300, StartPosition=FormStartPosition.CenterScreen};
      Label label = new Label{Left=20, Top=20, Width=440, Height=85, Text="Send daily unpaid-quote reminders from and to sales@shop-mailbox.example using IONOS.\nEnter this mailbox's password below. It is encrypted for your Windows account and is never stored in the chat."};
      TextBox passwordBox = new TextBox{Left=20, Top=115, Width=440, UseSystemPasswordChar=true};
      Button save = new Button{Left=20, Top=155, Width=210, Height=40, Text="Save email connection"};
      Label status = new Label{Left=20, Top=205, Width=440, Height=40};
      save.Click += delegate {
        try {
          if (string.IsNullOrWhiteSpace(passwordBox.Text)) { status.Text="Enter the mailbox password."; return; }
          // Blank input already returned above, so an existing password is never replaced by an
          // empty one.
          File.WriteAllBytes(passwordFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(passwordBox.Text), null, DataProtectionScope.CurrentUser));
          passwordBox.Clear();
          status.Text="Saved securely. Delivery will be tested at the next reminder run.";
        } catch { status.Text="Could not save email settings."; }
      };
      form.Controls.AddRange(new Control[]{label,passwordBox,save,status});
      Application.Run(form);
      return 0;
    } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
  }
}
