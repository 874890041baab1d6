/*
 * Builds one e-mail model from the kind and recipient given on the command line and sends it to
 * that recipient through EmailService, which gets the whole configuration. Settings are read from
 * an optional appsettings.json beside the program and then from environment variables, so an
 * environment value overrides the same key in the file. Exit code 0 means sent; 2 means wrong
 * arguments or an unknown kind.
 */
using API.Core.Email;
using API.Core.Email.Models;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Threading.Tasks;

namespace API.Core.Email.Example
{
    /// <summary>
    ///     Sends one e-mail of the kind named on the command line through <see cref="EmailService" />.
    ///     The SMTP settings come from appsettings.json and the environment (TALTETRA__Smtp__Password).
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Both the kind and the recipient are required, in that order.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: EmailExample password-reset|report-issue|request-quote|complexity-alert <to>");
                return 2;
            }

            var config = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build();

            string to = args[1];
            IEmailModel model;
            switch (args[0])
            {
                case "password-reset":
                    model = new PasswordResetEmail(to, "https://localhost/reset?user=" + Uri.EscapeDataString(to), "482913");
                    break;
                case "report-issue":
                    model = new ReportIssueEmail(to, "Example User", "The editor closes when a step is pasted.", "555-0100", "Yes", "example.user", "Example Client");
                    break;
                case "request-quote":
                    model = new RequestQuoteEmail(to, "Example User", "Example Company", "Please quote the invoice robot.", "Invoice robot", "555-0100", "Yes", "example.user", "Example Client");
                    break;
                case "complexity-alert":
                    model = new ComplexityAlertEmail(to, "Example User", "The workflow reached the Difficult tier.", "555-0100", "example.user", "Invoice workflow");
                    break;
                default:
                    Console.WriteLine("unknown kind: " + args[0]);
                    return 2;
            }

            // An exception from sending ends Main before the success line or return code.
            await new EmailService(config).SendEmail(to, model);
            Console.WriteLine($"Sent \"{model.GetSubject()}\" to {to}.");
            return 0;
        }
    }
}
