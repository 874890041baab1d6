/*
 * Serilog text formatter that writes each log event as one indented JSON object followed by a line
 * break. It builds the object with Newtonsoft's JsonTextWriter into a private buffer, then copies
 * the whole text to the output in a single write.
 */
using Newtonsoft.Json;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;
using System.IO;
public class IndentedJsonFormatter : ITextFormatter
{
    public void Format(LogEvent logEvent, TextWriter output)
    {
        var sw = new StringWriter();
        var jsonWriter = new JsonTextWriter(sw) { Formatting = Newtonsoft.Json.Formatting.Indented };
        jsonWriter.WriteStartObject();
        jsonWriter.WritePropertyName("Timestamp");
        jsonWriter.WriteValue(logEvent.Timestamp);
        jsonWriter.WritePropertyName("Level");
        jsonWriter.WriteValue(logEvent.Level.ToString());
        jsonWriter.WritePropertyName("MessageTemplate");
        jsonWriter.WriteValue(logEvent.MessageTemplate.Text);
        // RenderMessage is called twice, once for this check and once for the written value.
        if (logEvent.RenderMessage() != null)
        {
            jsonWriter.WritePropertyName("RenderedMessage");
            jsonWriter.WriteValue(logEvent.RenderMessage());
        }
        if (logEvent.Exception != null)
        {
            jsonWriter.WritePropertyName("Exception");
            jsonWriter.WriteValue(logEvent.Exception.ToString());
        }
        // With no properties, the Properties object is left out entirely rather than written
        // empty.
        if (logEvent.Properties.Count > 0)
        {
            jsonWriter.WritePropertyName("Properties");
            jsonWriter.WriteStartObject();
            foreach (var property in logEvent.Properties)
            {
                jsonWriter.WritePropertyName(property.Key);
                // Serilog's value formatter writes the value as JSON: strings escaped, dates
                // quoted, structures as objects.
                var value = new StringWriter();
                new JsonValueFormatter().Format(property.Value, value);
                // The value is written raw because the text is already JSON; writing it as a
                // normal value would quote and escape it a second time.
                jsonWriter.WriteRawValue(value.ToString());
            }
            jsonWriter.WriteEndObject();
        }
        jsonWriter.WriteEndObject();
        jsonWriter.Flush();
        output.WriteLine(sw.ToString());
    }
}
