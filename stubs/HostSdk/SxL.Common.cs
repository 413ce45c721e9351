// Stand-in for the host's SDK (SxL.Common): logging and JSON helpers. Only the members the
// project calls.
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mongoose.Common;

namespace SxL.Common
{
    public interface ITraversable { }

    public static class Logger
    {
        /// <summary>
        /// Traces go to System.Diagnostics.Trace, which a console run does not show.
        /// </summary>
        public static void LogTrace(string category, params object[] details) => Trace.WriteLine(Text(details), category);

        public static void LogError(string category, params object[] details) => Console.Error.WriteLine($"{category}: {Text(details)}");

        private static string Text(object[] details) => string.Join(" - ", details.Select(d => d is Exception ex ? ex.Message : d));
    }

    public static class Extensions
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { ReferenceHandler = ReferenceHandler.IgnoreCycles };

        public static string ToJSON(this object value)
        {
            try
            {
                return JsonSerializer.Serialize(value, Options);
            }
            catch (NotSupportedException)
            {
                // Types the serializer refuses (an exception's TargetSite, say) are written as their text.
                return JsonSerializer.Serialize(value.ToString());
            }
        }

        public static Prompt ToPrompt(this Exception ex, PromptSeverity severity) => new Prompt { Severity = severity, Message = ex.Message };
    }
}
