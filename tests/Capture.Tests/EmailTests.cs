/*
 * Sends real messages through EmailService to a local SMTP test server, then finds each one among
 * the JSON files that server writes into MailDir by matching its rcpt_tos to the recipient.
 * Service builds a new service per call, so a test can change the sender or port. NewAddress gives
 * a unique recipient so Received never picks up a message from another test or run. Kinds feeds
 * both the theory and the missing-template test, so every kind it names needs an arm in Model.
 */
using API.Core.Email;
using API.Core.Email.Models;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Capture.Tests
{
    /// <summary>
    /// Sends through EmailService to the SMTP stand-in (stubs/smtp), which .ci/run starts, and reads back
    /// what it kept. One class, so the tests that move the templates away do not run beside the others.
    /// </summary>
    public class EmailTests
    {
        /// <summary>
        /// ?? only replaces null, so an unset variable takes the fallback, but a variable set to an
        /// empty string is passed through as it is.
        /// </summary>
        static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        static readonly string MailDir = Env("SMTP_STUB_DIR", "/tmp/capture-stubs/mail");

        /// <summary>
        /// An explicit port, such as 9 below, wins over SMTP_STUB_PORT; int.Parse throws if that
        /// variable holds no number.
        /// </summary>
        static EmailService Service(string sender = "capture@localhost", int? port = null) =>
            new EmailService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["TALTETRA:Smtp:Host"] = "localhost",
                ["TALTETRA:Smtp:Port"] = (port ?? int.Parse(Env("SMTP_STUB_PORT", "2525"))).ToString(),
                ["TALTETRA:Smtp:Username"] = Env("SMTP_STUB_USER", "capture"),
                ["TALTETRA:Smtp:Sender"] = sender,
                ["TALTETRA:Smtp:Password"] = Env("SMTP_STUB_PASSWORD", "secret"),
            }).Build());

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so no earlier message in MailDir can
        /// share this recipient.
        /// </summary>
        static string NewAddress() => Guid.NewGuid().ToString("N") + "@example.com";

        static JsonElement Received(string to)
        {
            // Returns the first file whose recipient list holds the address exactly; file order
            // does not matter because each address is unique.
            foreach (var file in Directory.GetFiles(MailDir, "*.json"))
            {
                var mail = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
                if (mail.GetProperty("rcpt_tos").EnumerateArray().Any(r => r.GetString() == to))
                    return mail;
            }
            // A missing message is thrown as an xUnit failure, which the missing-template test
            // expects through Assert.Throws.
            throw new Xunit.Sdk.XunitException("the stand-in kept no message for " + to);
        }

        /// <summary>
        /// Each row is kind, expected subject and the strings the HTML must contain. These strings
        /// are the HTML-encoded form of Model's raw values: &amp; becomes &amp;amp; and &lt;QA&gt;
        /// becomes &amp;lt;QA&amp;gt;. The rows therefore check that values are escaped when a
        /// template is filled.
        /// </summary>
        public static IEnumerable<object[]> Kinds()
        {
            yield return new object[] { "password-reset", "Service Portal - Password Reset", new[] { "https://x/reset?a=1&amp;b=2", "A&amp;B-7" } };
            yield return new object[] { "report-issue", "Service Portal - Report Issue", new[] { "Ann &lt;QA&gt;", "It broke", "555", "No", "ann", "Acme" } };
            yield return new object[] { "request-quote", "Service Portal - Request Quote Information", new[] { "Ann", "Acme Ltd", "Quote please", "Invoice bot", "555", "Yes", "ann", "Acme" } };
            yield return new object[] { "complexity-alert", "Capture - Complexity Alert", new[] { "Ann", "Tier went up", "555", "ann", "Invoices" } };
        }

        /// <summary>
        /// Any other kind name, complexity-alert included, falls to the last arm; the arguments
        /// follow the order of that kind's values in Kinds.
        /// </summary>
        static IEmailModel Model(string kind, string to) => kind switch
        {
            "password-reset" => new PasswordResetEmail(to, "https://x/reset?a=1&b=2", "A&B-7"),
            "report-issue" => new ReportIssueEmail(to, "Ann <QA>", "It broke", "555", "No", "ann", "Acme"),
            "request-quote" => new RequestQuoteEmail(to, "Ann", "Acme Ltd", "Quote please", "Invoice bot", "555", "Yes", "ann", "Acme"),
            _ => new ComplexityAlertEmail(to, "Ann", "Tier went up", "555", "ann", "Invoices"),
        };

        [Theory]
        [MemberData(nameof(Kinds))]
        public async Task EachKindArrivesWithItsSubjectAndFilledTemplate(string kind, string subject, string[] values)
        {
            string to = NewAddress();
            await Service().SendEmail(to, Model(kind, to));

            var mail = Received(to);
            Assert.Equal(subject, mail.GetProperty("subject").GetString());
            string html = mail.GetProperty("html").GetString();
            Assert.Contains(to, html);
            foreach (var value in values)
                Assert.Contains(value, html);
            // No '#' followed by a letter may remain, so every such token in a template must have
            // been replaced.
            Assert.DoesNotMatch("#[a-zA-Z]", html);
        }

        [Fact]
        public async Task MissingTemplateThrowsForEachKindAndNothingIsSent()
        {
            // Renaming every template makes each kind's lookup fail; the finally block renames
            // them back even when an assertion fails.
            string[] templates = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Models", "Templates"), "*.html");
            foreach (var template in templates)
                File.Move(template, template + ".away");
            try
            {
                foreach (var kind in Kinds().Select(k => (string)k[0]))
                {
                    string to = NewAddress();
                    // Received must then find nothing, showing that the failure comes before any
                    // message is sent.
                    await Assert.ThrowsAsync<FileNotFoundException>(() => Service().SendEmail(to, Model(kind, to)));
                    Assert.Throws<Xunit.Sdk.XunitException>(() => Received(to));
                }
            }
            finally
            {
                foreach (var template in templates)
                    File.Move(template + ".away", template);
            }
        }

        [Fact]
        public async Task InvalidSenderThrowsBeforeAnyConnection()
        {
            // Port 9 has no listener: a connection attempt would end in SmtpException, not FormatException.
            await Assert.ThrowsAsync<FormatException>(() => Service(sender: "not an address", port: 9).SendEmail(NewAddress(), Model("complexity-alert", "a@b.c")));
        }

        [Fact]
        public async Task FailedSendIsRethrown()
        {
            // Nothing listens on port 9, so the send fails after the message is built.
            string to = NewAddress();
            // The SmtpException has to reach the caller rather than be swallowed inside SendEmail.
            await Assert.ThrowsAsync<SmtpException>(() => Service(port: 9).SendEmail(to, Model("complexity-alert", to)));
        }
    }
}
