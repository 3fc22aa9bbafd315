/*
 * Runs the mail executables against a message sink and checks each delivered message's sender,
 * recipient, subject, body and attachment names, along with the exit codes and status text for
 * refusals. The constructor reads and discards pending deliveries. Each test then expects every
 * later Delivered call to return only the messages sent since the previous call, which is why
 * Single() can be used after each send. Two tests drive setup windows with Xdo keystrokes and poll
 * for the files those windows write.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static StandIns;

[Collection("stand-ins")]
public class MailTests
{
    static readonly string Reports = Path.Combine(Root, "out", "Norbeza-Reports");
    static readonly string Images = Path.Combine(Quotes, "email-images");
    static readonly string DailyMail = Exe("004_part", "DailyMail"), QuoteImageMail = Exe("007_part", "QuoteImageMail");

    public MailTests()
    {
        // The result is thrown away, so that messages from earlier tests do not reach this test's
        // Single() checks.
        Delivered();
        Directory.CreateDirectory(Reports);
        Directory.CreateDirectory(Images);
    }

    /// <summary>The text body; Mono's mail client writes the byte order mark of a UTF-8 body encoding.</summary>
    static string Body(MimeKit.MimeMessage message) => message.TextBody.TrimStart('\uFEFF');

    static string[] Attachments(MimeKit.MimeMessage message) =>
        message.Attachments.Select(part => part.ContentDisposition.FileName).ToArray();

    [Fact]
    public void QuoteMailWindowSavesThePasswordThatCheckAndSendUse()
    {
        var quoteMail = Exe("002_part", "QuoteMail");
        File.Delete(PasswordFile);
        // With no saved password, --check exits with code 1 and prints nothing.
        Assert.Equal((1, ""), Printed(quoteMail, "", "--check"));
        using (var window = Window(quoteMail, "Norbeza quote email setup"))
        {
            // Tab and space press the save control while the password field is still empty. The
            // fixed sleep stands in for a file wait, because a refusal writes no file to wait for.
            Xdo("key", "Tab", "space");
            Thread.Sleep(1500);
            Assert.False(File.Exists(PasswordFile));
            // This returns focus to the password field, and the next step types the real password
            // before saving again.
            Xdo("key", "shift+Tab");
            Xdo("type", Password);
            Xdo("key", "Tab", "space");
            WaitFor(() => Written(PasswordFile));
            window.Kill();
        }
        Assert.Equal((0, "CREDENTIAL_ACCESS_OK\n"), Printed(quoteMail, "", "--check"));
        // The non-ASCII pound sign has to survive unchanged from standard input into the message
        // body.
        Assert.Equal((0, "SENT\n"), Printed(quoteMail, "Quote 17 is unpaid.\nQuote 18 is unpaid: £12.50.\n", "--send"));
        var message = Delivered().Single();
        Assert.Equal("sales@shop-mailbox.example", message.From.ToString());
        Assert.Equal("sales@shop-mailbox.example", message.To.ToString());
        Assert.Equal("Norbeza POS: unpaid quote reminder", message.Subject);
        Assert.Equal("Quote 17 is unpaid.\nQuote 18 is unpaid: £12.50.\n", Body(message));
    }

    [Fact]
    public void SecondQuoteMailSendsFromAndToTheShopMailbox()
    {
        SavePassword(Password);
        // This executable sends from and to a different mailbox address than the QuoteMail run in
        // the previous test.
        Assert.Equal((0, "SENT\n"), Printed(Exe("005_part", "QuoteMail"), "Quote 21 is unpaid: £9.\n", "--send"));
        var message = Delivered().Single();
        Assert.Equal(("sales@shop.example", "sales@shop.example"), (message.From.ToString(), message.To.ToString()));
        Assert.Equal(("Norbeza POS: unpaid quote reminder", "Quote 21 is unpaid: £9.\n"), (message.Subject, Body(message)));
    }

    [Fact]
    public void DailyMailSendsTheReportWithItsWorkbookAndTheLowStockAlert()
    {
        SavePassword(Password);
        // The random name keeps repeated runs apart. The report must sit inside the reports
        // folder, because a path outside it is refused.
        var report = Path.Combine(Reports, "daily-" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(report, "quote,total\n17,12.50\n");
        File.WriteAllText(Path.ChangeExtension(report, ".xlsx"), "workbook");
        // The .xlsx sibling of the report is attached after the .csv file, in that order.
        Assert.Equal((0, "ACCEPTED\n"), Printed(DailyMail, "Unpaid quotes: 1\n", "owner@shop.example", report));
        var message = Delivered().Single();
        Assert.Equal(("sales@shop.example", "owner@shop.example"), (message.From.ToString(), message.To.ToString()));
        Assert.Equal(("Norbeza daily report: unpaid quotes and stock review", "Unpaid quotes: 1\n"), (message.Subject, Body(message)));
        Assert.Equal(new[] { Path.GetFileName(report), Path.GetFileName(Path.ChangeExtension(report, ".xlsx")) }, Attachments(message));

        // With alert text as the body and an empty report path, the subject changes and no
        // attachments are sent.
        Assert.Equal((0, "ACCEPTED\n"), Printed(DailyMail, "NORBEZA LOW-STOCK ALERT\nChips: 3 left\n", "sales@shop.example", ""));
        message = Delivered().Single();
        Assert.Equal(("Norbeza low-stock alert", "NORBEZA LOW-STOCK ALERT\nChips: 3 left\n"), (message.Subject, Body(message)));
        Assert.Empty(Attachments(message));
    }

    [Fact]
    public void DailyMailRefusesOtherRecipientsPathsAndMissingOrWrongPasswords()
    {
        SavePassword(Password);
        var outside = Path.Combine(Temp(), "daily.csv");
        File.WriteAllText(outside, "");
        // Exit code 2 covers a recipient that is not accepted and a report path outside the
        // reports folder. These cases are rejected before any password is needed.
        Assert.Equal(2, Run(DailyMail, "", "someone@else.example", "").Code);
        Assert.Equal(2, Run(DailyMail, "", "owner@shop.example", outside).Code);
        File.Delete(PasswordFile);
        // A missing password gives code 3, while a wrong one gives code 1 with SMTP_UNCONFIRMED.
        // Neither case delivers a message.
        Assert.Equal((3, "NOT_SENT_CREDENTIAL\n"), Failed(DailyMail, "", "owner@shop.example", ""));
        SavePassword("not the mailbox password");
        Assert.Equal((1, "SMTP_UNCONFIRMED\n"), Failed(DailyMail, "", "owner@shop.example", ""));
        Assert.Empty(Delivered());
    }

    [Fact]
    public void MailSetupRefusesBadInputThenSendsOneConnectionTest()
    {
        var status = Path.Combine(Quotes, "mail-connection-test.json");
        File.Delete(PasswordFile);
        File.Delete(status);
        using (var window = Window(Exe("006_part", "MailSetup"), "Norbeza - email setup and connection test"))
        {
            // The first press happens with empty fields. Then "x" is appended to the field two
            // tabs back and the password is typed, and pressing send must still write no password,
            // no status file and no mail.
            Xdo("key", "Tab", "Tab", "space");
            Xdo("key", "shift+Tab", "shift+Tab", "End");
            Xdo("type", "x");
            Xdo("key", "Tab");
            Xdo("type", Password);
            Xdo("key", "Tab", "space");
            Thread.Sleep(1500);
            Assert.False(File.Exists(PasswordFile) || File.Exists(status));
            Assert.Empty(Delivered());
            // This moves back, deletes the appended "x" and presses send again, after which the
            // status file is awaited.
            Xdo("key", "shift+Tab", "shift+Tab", "End", "BackSpace", "Tab", "Tab", "space");
            WaitFor(() => Written(status));
            window.Kill();
        }
        // The status file must be exactly this JSON shape. The 12-hex-digit id it captures must
        // also appear in the message subject and body.
        var id = Regex.Match(File.ReadAllText(status), "^\\{\"status\":\"accepted\",\"id\":\"([0-9a-f]{12})\",\"at\":\"[^\"]+\"\\}$").Groups[1].Value;
        var message = Delivered().Single();
        Assert.Equal("Norbeza POS - EMAIL CONNECTION TEST " + id, message.Subject);
        Assert.Contains("Test reference: " + id, Body(message));

        File.Delete(status);
        // The second window gets a wrong password. It still writes a status file, but marks it
        // unconfirmed and sends nothing.
        using (var window = Window(Exe("006_part", "MailSetup"), "Norbeza - email setup and connection test"))
        {
            Xdo("key", "Tab");
            Xdo("type", "not the mailbox password");
            Xdo("key", "Tab", "space");
            WaitFor(() => Written(status));
            window.Kill();
        }
        Assert.Contains("\"status\":\"unconfirmed\"", File.ReadAllText(status));
        Assert.Empty(Delivered());
    }

    [Fact]
    public void QuoteImageMailSendsAQuotePdf()
    {
        SavePassword(Password);
        // Only files inside the email-images folder are accepted, so the PDF is created there
        // under a random name.
        var pdf = Path.Combine(Images, "quote-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        Assert.Equal((0, "ACCEPTED\n"), Printed(QuoteImageMail, "Your quote is attached.\n", "sales@norbeza.example", pdf));
        var message = Delivered().Single();
        Assert.Equal(("sales@norbeza.example", "sales@norbeza.example"), (message.From.ToString(), message.To.ToString()));
        Assert.Equal(("Norbeza quote PDF", "Your quote is attached.\n"), (message.Subject, Body(message)));
        Assert.Equal("application/pdf", message.Attachments.Single().ContentType.MimeType);
        Assert.Equal(new[] { Path.GetFileName(pdf) }, Attachments(message));
    }

    [Fact]
    public void QuoteImageMailRefusesOtherFilesRecipientsAndPasswords()
    {
        SavePassword(Password);
        var image = Path.Combine(Images, "quote.png");
        var outside = Path.Combine(Temp(), "quote.pdf");
        File.WriteAllText(image, "");
        File.WriteAllText(outside, "");
        // Exit code 2 is returned for a non-PDF file, a file outside the images folder, and a
        // recipient that is not accepted. Code 3 means no password is saved, and code 1 means the
        // password is wrong.
        Assert.Equal(2, Run(QuoteImageMail, "", "sales@norbeza.example", image).Code);
        Assert.Equal(2, Run(QuoteImageMail, "", "sales@norbeza.example", outside).Code);
        Assert.Equal(2, Run(QuoteImageMail, "", "owner@shop.example", "").Code);
        File.Delete(PasswordFile);
        Assert.Equal(3, Run(QuoteImageMail, "", "sales@norbeza.example", "").Code);
        SavePassword("not the mailbox password");
        Assert.Equal(1, Run(QuoteImageMail, "", "sales@norbeza.example", "").Code);
        Assert.Empty(Delivered());
    }
}
