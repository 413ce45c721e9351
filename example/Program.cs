// Does the host program's part: creates the EWS server as its administrator would, configures the
// processors from their defaults and the arguments (Name=value or Settings.Name=value), runs the
// server manager on a schedule and the PMS link on its own thread, and on Enter stops the link and
// runs the cleanup.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BRARETIA.PEP;
using Mongoose.Common;
using Mongoose.Ews.Server.Data;
using Mongoose.Process;
using SmartConnector.Utilities.Maintenance;
using SxL.Common;

var serverManager = new ServerManagerProcessor();
var link = new InterfaceProcessor();
var cleanup = new EwsServerCleanupProcessor();
foreach (var processor in new Processor[] { serverManager, link, cleanup })
    Configure(processor, "");

var settings = cleanup.SmartConnectorEwsServerSettings;
var adapter = EwsServerDataAdapter.CreateServer(settings.ServerName, settings.ServerAddress, settings.Realm, settings.Username, settings.Password);

Run("ServerManagerProcessor", serverManager);
var linkThread = new Thread(() => Print("InterfaceProcessor", link.Execute()));
linkThread.Start();

Console.WriteLine("Press Enter to stop.");
var enter = Task.Run(Console.ReadLine);
while (!enter.Wait(5000))
    Run("ServerManagerProcessor", serverManager);

link.Cancel();
linkThread.Join();
Print("EwsServerCleanupProcessor", cleanup.Execute());

void Configure(object target, string prefix)
{
    foreach (var property in target.GetType().GetProperties().Where(x => x.CanWrite))
    {
        if (property.GetValue(target) is ITraversable child)
        {
            Configure(child, prefix + property.Name + ".");
            continue;
        }
        var value = property.GetCustomAttribute<DefaultValueAttribute>()?.Value;
        var argument = args.LastOrDefault(x => x.StartsWith(prefix + property.Name + "="));
        if (argument != null)
            value = Convert.ChangeType(argument.Substring(argument.IndexOf('=') + 1), property.PropertyType);
        if (value != null)
            property.SetValue(target, value);
    }
}

void Run(string name, Processor processor)
{
    Print(name, processor.Execute());
    foreach (var item in adapter.ValueItems)
        Console.WriteLine($"  {item.AlternateId} = {item.Value}");
}

void Print(string name, List<Prompt> prompts)
{
    Console.WriteLine($"{name} ran, {prompts.Count} prompt(s)");
    foreach (var prompt in prompts)
        Console.WriteLine($"  {prompt}");
}
