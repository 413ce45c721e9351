/*
 * Base for the utility processors: it marks them as not licensed and gives each one a Prompts
 * list, created empty in the constructor, in which to collect results.
 */
using Mongoose.Common;
using Mongoose.Common.Attributes;
using Mongoose.Process;
using System.Collections.Generic;

namespace SmartConnector.Utilities
{
    public abstract class SmartConnectorUtilitiesProcessorBase
        : Processor
    {
        public override bool IsLicensed => false;

        [ConfigurationIgnore]
        protected List<Prompt> Prompts { get; set; }

        protected SmartConnectorUtilitiesProcessorBase()
            : base()
        {
            Prompts = new List<Prompt>();
        }
    }
}
