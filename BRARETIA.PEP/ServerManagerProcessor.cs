/*
 * When connected, makes sure the EWS server is running and configured, builds an item manager over
 * the shared data adapter, clears its subscription notifications, then marks the FIAS state as a
 * PEP extension before calling BookingMessageProcessed.
 */
using System.Collections.Generic;
using Mongoose.Common;
using SmartConnector.Utilities.EwsServer;

namespace BRARETIA.PEP
{
    public class ServerManagerProcessor : FiasProtocol.ServerManagerProcessorBase
    {
        protected override IEnumerable<Prompt> Execute_Subclass()
        {
            // Without a connection, only the cannot-connect prompt is returned and no server setup
            // is done.
            if (!IsConnected)
                return new List<Prompt> { CreateCannotConnectPrompt() };

            if (!DataAdapter.Server.IsRunning)
                DataAdapter.StartServer();

            EnsureServerParameters();

            CheckCancellationToken();

            EwsItemManager = new EwsItemManager
            {
                DataAdapter = DataAdapter
            };

            EwsItemManager.DeleteSubscriptionNotifications();

            Fias.IsPepExtension = true;
            BookingMessageProcessed();

            return new List<Prompt>();
        }
    }
}
