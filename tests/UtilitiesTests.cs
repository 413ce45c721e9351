/*
 * Checks that EwsItemManager's Ensure methods create an item only when its id is missing and
 * otherwise return the same object, updating what differs and moving it when a parent is given.
 * Further tests cover alarm events and event types, setting values and states, a manager that gets
 * its adapter from a factory, and EwsServerCleanupProcessor. xUnit creates a new instance for each
 * test, so every test works on its own EWS server with a fresh Guid name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ews.Common;
using Mongoose.Common;
using Mongoose.Ews.Server.Data;
using SmartConnector.Utilities.EwsServer;
using SmartConnector.Utilities.Maintenance;
using Xunit;

namespace SmartConnector.Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// Because the instance is new for each test, counts such as the three containers reflect
        /// only that test's items.
        /// </summary>
        private readonly EwsServerDataAdapter _adapter = EwsServerDataAdapter.CreateServer(Guid.NewGuid().ToString(), "http://localhost/ews", "Default", "admin", "secret");

        /// <summary>
        /// Each call returns a new manager over the same adapter, so items made through one are
        /// visible to the others.
        /// </summary>
        private EwsItemManager Manager() => new EwsItemManager { DataAdapter = _adapter };

        [Fact]
        public void EnsureItemsAddWhenMissingAndChangeWhatDiffers()
        {
            var manager = Manager();
            // Builds Floor1 > Room101 > items. Temp and Mode are both value items, and Mode refers
            // to the Modes enum by id.
            var floor = manager.EnsureContainerItem("Floor1", "Floor 1");
            var room = manager.EnsureContainerItem("Room101", "Room 101", parent: floor);
            var enumItem = manager.EnsureEnumItem("Modes", "Modes", room);
            var value = manager.EnsureValueItem("Temp", "Temperature", unit: "C", parent: room);
            var mode = manager.EnsureValueItem("Mode", "Mode", enumId: "Modes", parent: room);
            var history = manager.EnsureHistoryItem("TempLog", "Log", null, value, room);
            var alarm = manager.EnsureAlarmItem("TempHigh", "High", valueItem: value, parent: room);

            // Without a parent the item stays where it is.
            Assert.Same(room, manager.EnsureContainerItem("Room101", "Room 101a"));
            Assert.Equal(("Room 101a", "Floor1"), (room.Name, room.Parent.AlternateId));

            var floor2 = manager.EnsureContainerItem("Floor2", "Floor 2");
            // Passing floor2 moves each item there and updates the fields that differ. The
            // assertions below show the enum keeps the name "Modes" although "Other name" was
            // passed.
            manager.EnsureContainerItem("Room101", "Room 101a", parent: floor2);
            manager.EnsureValueItem("Temp", "Temperature 1", type: EwsValueTypeEnum.String, unit: "C", enumId: "Modes", parent: floor2);
            manager.EnsureEnumItem("Modes", "Other name", floor2);
            manager.EnsureHistoryItem("TempLog", "Log 1", "Hourly", value, floor2);
            manager.EnsureAlarmItem("TempHigh", "High 1", parent: floor2);

            Assert.All(new EwsItem[] { room, value, enumItem, history, alarm }, x => Assert.Equal("Floor2", x.Parent.AlternateId));
            Assert.Equal(("Temperature 1", EwsValueTypeEnum.String, "C", "Modes", "Log 1", "Hourly", "High 1"), (value.Name, value.Type, value.Unit, enumItem.Name, history.Name, history.Description, alarm.Name));
            // Three containers, Floor1, Room101 and Floor2, and two value items: repeated Ensure
            // calls add no duplicates.
            Assert.Equal(3, _adapter.ContainerItems.Count());
            Assert.Equal(2, _adapter.ValueItems.Count());
            Assert.All(new[] { value, mode }, x => Assert.Same(enumItem, x.Enum));

            // The second call returns the value the first one created. With an enum id that does
            // not exist, the result has null Text and nothing is added, so Modes keeps one value.
            Assert.Equal("Eco", manager.EnsureEnumValueItem("Eco", 1, "Eco", "Modes").Text);
            Assert.Same(enumItem.Values[0], manager.EnsureEnumValueItem("Eco", 1, "Eco", "Modes"));
            Assert.Null(manager.EnsureEnumValueItem("Off", 2, "Off", "NoSuchEnum").Text);
            Assert.Single(enumItem.Values);
        }

        [Fact]
        public void CreateAlarmEventChangesOnlyAnotherState()
        {
            var manager = Manager();
            var alarm = manager.EnsureAlarmItem("Alarm", "Alarm");

            // Already Ready: nothing is written, not even the default event type.
            Assert.Same(alarm, manager.CreateAlarmEvent(alarm, EwsAlarmStateEnum.Ready));
            Assert.Empty(_adapter.AlarmEventTypes);

            // Each state differs from the one before it, including Ready after Acknowledged, so
            // each call changes the state. Across the four changes only one default event type is
            // created.
            foreach (var state in new[] { EwsAlarmStateEnum.Active, EwsAlarmStateEnum.Acknowledged, EwsAlarmStateEnum.Ready, EwsAlarmStateEnum.Disabled })
                Assert.Equal(state, manager.CreateAlarmEvent(alarm, state).State);
            Assert.Equal("Default AlarmEvent Type", Assert.Single(_adapter.AlarmEventTypes).Name);

            var fire = manager.EnsureAlarmEventType("Fire", "Fire");
            // The same id returns the existing type with its description updated.
            Assert.Same(fire, manager.EnsureAlarmEventType("Fire", "Fire alarm"));
            Assert.Equal("Fire alarm", fire.Description);
        }

        [Fact]
        public void SetValueItemValueAndStates()
        {
            var manager = Manager();
            var room1 = manager.EnsureContainerItem("Room1", "Room 1");
            var room2 = manager.EnsureContainerItem("Room2", "Room 2");
            var name = manager.EnsureValueItem("Room1/GuestName", "Guest name", type: EwsValueTypeEnum.String, parent: room1);
            var occupied = manager.EnsureValueItem("Room2/Occupied", "Occupied", type: EwsValueTypeEnum.Boolean, parent: room2);

            // Value items are found by their full alternate id. The optional state is stored with
            // the value.
            Assert.Equal("Smith", manager.SetValueItemValue("Room1/GuestName", "Smith").Value);
            Assert.Equal(true, manager.SetValueItemValue("Room2/Occupied", true, EwsValueStateEnum.Uncertain).Value);

            // With containers given, only value items under room1 go Offline. Occupied keeps the
            // Uncertain it was set to earlier.
            manager.SetValueItemsState(EwsValueStateEnum.Offline, new[] { room1 });
            Assert.Equal((EwsValueStateEnum.Offline, EwsValueStateEnum.Uncertain), (name.State, occupied.State));

            // Without containers the state is applied to every value item on the server.
            manager.SetValueItemsState(EwsValueStateEnum.Good);
            Assert.All(_adapter.ValueItems, x => Assert.Equal(EwsValueStateEnum.Good, x.State));
        }

        [Fact]
        public void PooledManagerReusesReturnedAdapterAndDisposesIt()
        {
            var created = new List<EwsServerDataAdapter>();
            // The manager gets its adapter from this factory. Exactly one adapter is created
            // across both calls, and it stays open until the manager is disposed.
            var manager = new EwsItemManager(() =>
            {
                created.Add(EwsServerDataAdapter.ConnectExisting(_adapter.Server.Name, "admin", "secret"));
                return created.Last();
            });

            manager.EnsureContainerItem("Room1", "Room 1");
            manager.SetValueItemsState(EwsValueStateEnum.Offline);
            Assert.False(Assert.Single(created).IsDisposed);

            manager.Dispose();
            Assert.True(created[0].IsDisposed);
        }

        [Fact]
        public void CleanupDeletesNotificationsAndDisconnectedSubscriptions()
        {
            Manager().EnsureValueItem("Occupied", "Occupied", type: EwsValueTypeEnum.Boolean);
            var connected = _adapter.AddSubscription(EwsSubscriptionStatusEnum.Connected, "Occupied");
            var disconnected = _adapter.AddSubscription(EwsSubscriptionStatusEnum.Disconnected, "Occupied");
            // Setting the value queues a notification on the disconnected subscription.
            Manager().SetValueItemValue("Occupied", true);
            Assert.NotEmpty(disconnected.Notifications);

            var cleanup = new EwsServerCleanupProcessor();
            // Cleanup is expected to return no prompts, delete the disconnected subscription and
            // clear the notifications of both subscriptions.
            cleanup.SmartConnectorEwsServerSettings = new SmartConnectorEwsServerSettings { ServerName = _adapter.Server.Name, Username = "admin", Password = "secret" };

            Assert.Empty(cleanup.Execute());
            Assert.Same(connected, Assert.Single(_adapter.Subscriptions));
            Assert.Empty(connected.Notifications);
            Assert.Empty(disconnected.Notifications);
        }

        [Fact]
        public void CleanupWithoutServerReturnsOnePrompt()
        {
            var cleanup = new EwsServerCleanupProcessor();
            // Uses the settings object the processor holds by default, changing only the server
            // name to one that does not exist.
            cleanup.SmartConnectorEwsServerSettings.ServerName = "No such server";

            Assert.Equal(PromptSeverity.MayNotContinue, Assert.Single(cleanup.Execute()).Severity);
        }
    }
}
