/*
 * Maintenance processor that connects to the configured EWS server, deletes all subscription
 * notifications and every subscription not in the Connected state. A missing server or any
 * exception is reported as a MayNotContinue prompt, and the adapter is disposed at the end.
 */
using Mongoose.Common;
using SmartConnector.Utilities.EwsServer;
using SxL.Common;
using System;
using System.Collections.Generic;

namespace SmartConnector.Utilities.Maintenance
{
    public class EwsServerCleanupProcessor
        : SmartConnectorEwsServerProcessorBase
    {
        protected override IEnumerable<Prompt> Execute_Subclass()
        {
            try
            {
                if (DataAdapter == null)
                {
                    Prompts.Add(new Prompt { Severity = PromptSeverity.MayNotContinue, Message = $"Smart Connector Ews Server with the configured settings does not exist. {SmartConnectorEwsServerSettings.ToJSON()}" });
                }
                else
                {
                    // Built without a factory and given the processor's adapter, so it has no pool
                    // and works on that single adapter; null selects all subscriptions.
                    EwsItemManager = new EwsItemManager { DataAdapter = DataAdapter };
                    EwsItemManager.DeleteSubscriptionNotifications(null);
                }
            }
            catch (Exception ex)
            {
                Prompts.Add(ex.ToPrompt(PromptSeverity.MayNotContinue));
            }
            finally
            {
                // Disposes the adapter even after an exception; the manager built here holds that
                // same adapter, and without a server there is none.
                DataAdapter?.Dispose();
            }

            return Prompts;
        }
    }
}
