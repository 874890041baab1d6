/*
 * Turns a deserialized crash report, plus its failing method and signature hash, into a Markdown
 * bug description. The description has fixed sections for summary, user and session, system,
 * document, recent editor activity and exception details. Every section heading is always written,
 * while optional fields inside the sections are left out when empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace NordeRia.Library.Services
{
    public sealed class BugDescriptionBuilder
    {
        public string Build(CrashReportSchema r, string failingMethod, string signatureHash)
        {
            var sb = new StringBuilder();
            sb.AppendLine("## Crash Summary");
            sb.AppendLine($"- **Exception:** {r.ExceptionType}");
            sb.AppendLine($"- **Failing Method:** {failingMethod}");
            sb.AppendLine($"- **Crash Signature:** {signatureHash}");
            // The "O" round-trip format writes the timestamp as ISO 8601 with full fractional
            // seconds.
            sb.AppendLine($"- **Occurred (UTC):** {r.Timestamp:O}");
            sb.AppendLine();

            sb.AppendLine("## User & Session");
            sb.AppendLine($"- **Signed In:** {(r.UserSignInState ? "Yes" : "No")}");
            // The user ID appears only when the user was signed in and an ID exists. The user name
            // appears whenever it is non-blank, whether or not the user was signed in.
            if (r.UserSignInState)
            {
                if (r.UserId.HasValue)
                    sb.AppendLine($"- **User ID:** {r.UserId}");
            }
            if (!string.IsNullOrWhiteSpace(r.UserName))
                sb.AppendLine($"- **User Name:** {r.UserName}");
            sb.AppendLine($"- **App Version:** {r.AppVersion}");
            sb.AppendLine();

            sb.AppendLine("## System/Runtime");
            if (r.SystemInfo != null)
                sb.AppendLine($"- **SystemInfo:** {r.SystemInfo}");
            sb.AppendLine();

            sb.AppendLine("## Document");
            if (!string.IsNullOrWhiteSpace(r.DocumentPath))
                sb.AppendLine($"- **Path:** {r.DocumentPath}");
            sb.AppendLine($"- **Name:** {r.DocumentName}");
            sb.AppendLine($"- **Size:** {r.DocumentSize} bytes");
            if (!string.IsNullOrWhiteSpace(r.NonContentFileHash))
                sb.AppendLine($"- **Hash:** {r.NonContentFileHash}");

            sb.AppendLine();
            sb.AppendLine("## Recent Editor Activity");
            // Each activity entry prints as its key and count. A null or empty summary prints a
            // single placeholder line, so the section is never bare.
            if (r.EditorActivitySummary != null && r.EditorActivitySummary.Count > 0)
            {
                foreach (KeyValuePair<string, int> keyValue in r.EditorActivitySummary)
                {
                    sb.AppendLine($"- {keyValue.Key}: {keyValue.Value}");
                }
            }
            else
            {
                sb.AppendLine("- (none recorded)");
            }

            sb.AppendLine();
            sb.AppendLine("## Exception Details");
            sb.AppendLine($"**Message:** {r.ExceptionMessage}");
            sb.AppendLine();
            // The stack trace goes inside a fenced code block so that its line breaks and symbols
            // render as written.
            sb.AppendLine("```");
            sb.AppendLine(r.ExceptionStackTrace);
            sb.AppendLine("```");

            return sb.ToString();
        }
    }
}
