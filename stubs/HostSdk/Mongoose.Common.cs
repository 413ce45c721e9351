// Stand-in for the host's SDK (Mongoose.Common, Mongoose.Process): prompts and the processor base
// that the host runs. Only the members the project calls.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mongoose.Common;

namespace Mongoose.Common
{
    public enum PromptSeverity { MayNotContinue }

    public class Prompt
    {
        public PromptSeverity Severity { get; set; }
        public string Message { get; set; }

        public override string ToString() => $"{Severity}: {Message}";
    }

    public static class LogCategory
    {
        public const string Processor = "Processor";
    }
}

namespace Mongoose.Common.Attributes
{
    public class ConfigurationIgnoreAttribute : System.Attribute { }

    public class EncryptedStringAttribute : System.Attribute { }
}

namespace Mongoose.Process
{
    public abstract class Processor
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public abstract bool IsLicensed { get; }

        protected bool IsCancellationRequested => _cancellation.IsCancellationRequested;

        protected abstract IEnumerable<Prompt> Execute_Subclass();

        protected void CheckCancellationToken() => _cancellation.Token.ThrowIfCancellationRequested();

        /// <summary>
        /// The host asks a running processor to stop.
        /// </summary>
        public void Cancel() => _cancellation.Cancel();

        /// <summary>
        /// The host's licence service is not here: a processor that needs a licence never gets one.
        /// </summary>
        public List<Prompt> Execute() => IsLicensed
            ? new List<Prompt> { new Prompt { Severity = PromptSeverity.MayNotContinue, Message = $"{GetType().Name} is not licensed." } }
            : Execute_Subclass().ToList();
    }
}
