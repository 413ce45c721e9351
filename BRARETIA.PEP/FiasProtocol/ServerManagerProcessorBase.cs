using System.Collections.Generic;
using System.Linq;
using Ews.Common;
using Mongoose.Common;
using SmartConnector.Utilities.Maintenance;

namespace FiasProtocol
{
    /// <summary>
    /// Keeps the EWS server in line with its settings and writes the bookings that the PMS link
    /// received to room items: per room a container with its occupancy and guest name.
    /// </summary>
    public abstract class ServerManagerProcessorBase : SmartConnectorEwsServerProcessorBase
    {
        protected Fias Fias => Fias.Current;

        protected bool IsConnected => DataAdapter != null;

        protected Prompt CreateCannotConnectPrompt() => new Prompt
        {
            Severity = PromptSeverity.MayNotContinue,
            Message = $"Could not connect to the EWS server '{SmartConnectorEwsServerSettings.ServerName}' with the configured settings."
        };

        protected void EnsureServerParameters()
        {
            var server = DataAdapter.Server;
            if (server.Address != SmartConnectorEwsServerSettings.ServerAddress)
                server.Address = SmartConnectorEwsServerSettings.ServerAddress;
            if (server.Realm != SmartConnectorEwsServerSettings.Realm)
                server.Realm = SmartConnectorEwsServerSettings.Realm;
        }

        /// <summary>
        /// GI checks a guest into room RN, GO checks the room out, GC moves the guest from room RO
        /// when it is given, else changes the guest's name.
        /// </summary>
        protected void BookingMessageProcessed()
        {
            while (Fias.Bookings.TryDequeue(out var booking))
            {
                var room = booking.Fields.GetValueOrDefault("RN");
                var guestName = booking.Fields.GetValueOrDefault("GN");
                if (booking.Type == "GC" && booking.Fields.TryGetValue("RO", out var oldRoom))
                {
                    guestName ??= DataAdapter.ValueItems.FirstOrDefault(x => x.AlternateId == GuestNameId(oldRoom))?.Value as string;
                    SetRoom(oldRoom, null);
                }
                SetRoom(room, booking.Type == "GO" ? null : guestName);
            }
        }

        private static string GuestNameId(string room) => $"Room{room}/GuestName";

        /// <summary>
        /// A room with a guest's name is occupied; without one it is vacant.
        /// </summary>
        private void SetRoom(string room, string guestName)
        {
            var container = EwsItemManager.EnsureContainerItem($"Room{room}", $"Room {room}");
            var occupied = EwsItemManager.EnsureValueItem($"Room{room}/Occupied", "Occupied", type: EwsValueTypeEnum.Boolean, parent: container);
            var name = EwsItemManager.EnsureValueItem(GuestNameId(room), "Guest name", type: EwsValueTypeEnum.String, parent: container);
            EwsItemManager.SetValueItemValue(occupied.AlternateId, guestName != null);
            EwsItemManager.SetValueItemValue(name.AlternateId, guestName ?? "");
        }
    }
}
