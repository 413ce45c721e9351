// Stand-in for the host's SDK (Mongoose.Ews.Server.Data): an in-memory EWS server that every adapter
// of the process shares by server name, and its items. Only the members the project calls, plus
// CreateServer (the host's administrator) and AddSubscription (an EWS client).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ews.Common;

namespace Mongoose.Ews.Server.Data
{
    public class EwsServer
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Realm { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsRunning { get; set; }
        public EwsContainerItem Root { get; } = new EwsContainerItem { AlternateId = "", Name = "Root" };
        public List<EwsAlarmEventType> AlarmEventTypes { get; } = new List<EwsAlarmEventType>();
        public List<EwsSubscription> Subscriptions { get; } = new List<EwsSubscription>();
    }

    public abstract class EwsItem
    {
        public string AlternateId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public EwsContainerItem Parent { get; set; }
    }

    public class EwsContainerItem : EwsItem
    {
        public EwsContainerTypeEnum Type { get; set; }
        public List<EwsItem> Children { get; } = new List<EwsItem>();
        public IEnumerable<EwsValueItem> ValueItems => Children.OfType<EwsValueItem>();
    }

    public class EwsValueItem : EwsItem
    {
        public EwsValueTypeEnum Type { get; set; }
        public EwsValueWriteableEnum Writeable { get; set; }
        public EwsValueForceableEnum Forceable { get; set; }
        public EwsValueStateEnum State { get; set; }
        public string Unit { get; set; }
        public EwsEnumItem Enum { get; set; }
        public object Value { get; set; }
    }

    public class EwsEnumItem : EwsItem
    {
        public List<EwsEnumItemValue> Values { get; } = new List<EwsEnumItemValue>();
    }

    public class EwsEnumItemValue
    {
        public int Value { get; set; }
        public string Text { get; set; }
    }

    public class EwsHistoryItem : EwsItem
    {
        public EwsValueItem ValueItem { get; set; }
        public bool IsEnabled { get; set; }
    }

    public class EwsAlarmItem : EwsItem
    {
        public EwsValueItem ValueItem { get; set; }
        public AlarmTransitionModel TransitionModel { get; set; }
        public EwsAlarmStateEnum State { get; set; }
    }

    public class EwsAlarmEventType
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class EwsSubscription
    {
        public EwsSubscriptionStatusEnum Status { get; set; }
        public List<string> ItemIds { get; } = new List<string>();
        public List<string> Notifications { get; } = new List<string>();
    }

    public class EwsServerDataAdapter : IDisposable
    {
        private static readonly ConcurrentDictionary<string, EwsServer> Servers = new ConcurrentDictionary<string, EwsServer>();

        private EwsServerDataAdapter(EwsServer server)
        {
            Server = server;
        }

        public EwsServer Server { get; }

        /// <summary>
        /// Changes are applied at once; the flag and CommitChanges are kept for the callers.
        /// </summary>
        public bool AutoCommit { get; set; } = true;

        public bool IsDisposed { get; private set; }

        public static EwsServerDataAdapter CreateServer(string name, string address, string realm, string userName, string password)
        {
            return new EwsServerDataAdapter(Servers[name] = new EwsServer { Name = name, Address = address, Realm = realm, UserName = userName, Password = password });
        }

        public static EwsServerDataAdapter ConnectExisting(string name, string userName, string password)
        {
            if (name == null || !Servers.TryGetValue(name, out var server) || server.UserName != userName || server.Password != password)
                throw new ApplicationException($"Could not connect to the EWS server '{name}'.");

            return new EwsServerDataAdapter(server);
        }

        public void StartServer() => Server.IsRunning = true;

        public void CommitChanges() { }

        public void Dispose() => IsDisposed = true;

        private IEnumerable<EwsItem> Items => Descendants(Server.Root);
        public IEnumerable<EwsContainerItem> ContainerItems => Items.OfType<EwsContainerItem>();
        public IEnumerable<EwsValueItem> ValueItems => Items.OfType<EwsValueItem>();
        public IEnumerable<EwsEnumItem> EnumItems => Items.OfType<EwsEnumItem>();
        public IEnumerable<EwsHistoryItem> HistoryItems => Items.OfType<EwsHistoryItem>();
        public IEnumerable<EwsAlarmItem> AlarmItems => Items.OfType<EwsAlarmItem>();
        public IEnumerable<EwsAlarmEventType> AlarmEventTypes => Server.AlarmEventTypes;
        public IEnumerable<EwsSubscription> Subscriptions => Server.Subscriptions;

        private static IEnumerable<EwsItem> Descendants(EwsContainerItem container) =>
            container.Children.SelectMany(x => x is EwsContainerItem child ? Descendants(child).Prepend(x) : new[] { x });

        private static T Set<T>(T item, Action<T> change)
        {
            change(item);
            return item;
        }

        /// <summary>
        /// Places the item under the parent, or under the root container when there is none.
        /// </summary>
        private T Move<T>(T item, EwsContainerItem parent) where T : EwsItem
        {
            item.Parent?.Children.Remove(item);
            item.Parent = parent ?? Server.Root;
            item.Parent.Children.Add(item);
            return item;
        }

        public EwsContainerItem AddContainerItem(string altId, string name, string description, EwsContainerTypeEnum type, EwsContainerItem parent) =>
            Move(new EwsContainerItem { AlternateId = altId, Name = name, Description = description, Type = type }, parent);
        public EwsContainerItem ModifyContainerItemName(EwsContainerItem item, string name) => Set(item, x => x.Name = name);
        public EwsContainerItem ModifyContainerItemDescription(EwsContainerItem item, string description) => Set(item, x => x.Description = description);
        public EwsContainerItem ModifyContainerItemType(EwsContainerItem item, EwsContainerTypeEnum type) => Set(item, x => x.Type = type);
        public EwsContainerItem ModifyContainerItemParent(EwsContainerItem item, EwsContainerItem parent) => Move(item, parent);

        public EwsEnumItem AddEnumItem(string altId, string name, EwsContainerItem parent) => Move(new EwsEnumItem { AlternateId = altId, Name = name }, parent);
        public EwsEnumItem ModifyEnumItemParent(EwsEnumItem item, EwsContainerItem parent) => Move(item, parent);
        public EwsEnumItem ModifyEnumItemAddValue(string enumAltId, string text, int value) =>
            Set(EnumItems.First(x => x.AlternateId == enumAltId), x => x.Values.Add(new EwsEnumItemValue { Text = text, Value = value }));

        public EwsValueItem AddValueItem(string altId, string name, string description, EwsValueTypeEnum type, EwsValueWriteableEnum writeable, EwsValueForceableEnum forceable, EwsValueStateEnum state, string unit, EwsContainerItem parent, EwsEnumItem enumItem) =>
            Move(new EwsValueItem { AlternateId = altId, Name = name, Description = description, Type = type, Writeable = writeable, Forceable = forceable, State = state, Unit = unit, Enum = enumItem }, parent);
        public EwsValueItem ModifyValueItemName(EwsValueItem item, string name) => Set(item, x => x.Name = name);
        public EwsValueItem ModifyValueItemDescription(EwsValueItem item, string description) => Set(item, x => x.Description = description);
        public EwsValueItem ModifyValueItemType(EwsValueItem item, EwsValueTypeEnum type) => Set(item, x => x.Type = type);
        public EwsValueItem ModifyValueItemWriteable(EwsValueItem item, EwsValueWriteableEnum writeable) => Set(item, x => x.Writeable = writeable);
        public EwsValueItem ModifyValueItemForceable(EwsValueItem item, EwsValueForceableEnum forceable) => Set(item, x => x.Forceable = forceable);
        public EwsValueItem ModifyValueItemState(EwsValueItem item, EwsValueStateEnum state) => Set(item, x => x.State = state);
        public EwsValueItem ModifyValueItemState(string altId, EwsValueStateEnum state) => ModifyValueItemState(ValueItems.First(x => x.AlternateId == altId), state);
        public EwsValueItem ModifyValueItemUnit(EwsValueItem item, string unit) => Set(item, x => x.Unit = unit);
        public EwsValueItem ModifyValueItemEnum(EwsValueItem item, EwsEnumItem enumItem) => Set(item, x => x.Enum = enumItem);
        public EwsValueItem ModifyValueItemParent(EwsValueItem item, EwsContainerItem parent) => Move(item, parent);
        public EwsValueItem ModifyValueItemValue(string altId, string value, EwsValueStateEnum state) => ModifyValue(altId, value, state);
        public EwsValueItem ModifyValueItemValue(string altId, bool value, EwsValueStateEnum state) => ModifyValue(altId, value, state);

        /// <summary>
        /// Sets value and state, and notifies each subscription to the item.
        /// </summary>
        private EwsValueItem ModifyValue(string altId, object value, EwsValueStateEnum state)
        {
            var item = ValueItems.First(x => x.AlternateId == altId);
            item.Value = value;
            item.State = state;
            foreach (var subscription in Server.Subscriptions.Where(x => x.ItemIds.Contains(altId)))
                subscription.Notifications.Add($"{altId}={value}");
            return item;
        }

        public EwsHistoryItem AddHistoryItem(string altId, string name, string description, EwsValueItem valueItem, bool isEnabled, EwsContainerItem parent) =>
            Move(new EwsHistoryItem { AlternateId = altId, Name = name, Description = description, ValueItem = valueItem, IsEnabled = isEnabled }, parent);
        public EwsHistoryItem ModifyHistoryItemName(EwsHistoryItem item, string name) => Set(item, x => x.Name = name);
        public EwsHistoryItem ModifyHistoryItemDescription(EwsHistoryItem item, string description) => Set(item, x => x.Description = description);
        public EwsHistoryItem ModifyHistoryItemParent(EwsHistoryItem item, EwsContainerItem parent) => Move(item, parent);

        public EwsAlarmItem AddAlarmItem(string altId, string name, string description, EwsValueItem valueItem, AlarmTransitionModel transitionModel, EwsContainerItem parent) =>
            Move(new EwsAlarmItem { AlternateId = altId, Name = name, Description = description, ValueItem = valueItem, TransitionModel = transitionModel }, parent);
        public EwsAlarmItem ModifyAlarmItemName(EwsAlarmItem item, string name) => Set(item, x => x.Name = name);
        public EwsAlarmItem ModifyAlarmItemDescription(EwsAlarmItem item, string description) => Set(item, x => x.Description = description);
        public EwsAlarmItem ModifyAlarmItemParent(EwsAlarmItem item, EwsContainerItem parent) => Move(item, parent);
        public EwsAlarmItem ModifyAlarmItemState(EwsAlarmItem item, EwsAlarmStateEnum state, string message, EwsAlarmEventType type = null, int priority = 100) => Set(item, x => x.State = state);
        public EwsAlarmItem AcknowledgeAlarmItem(EwsAlarmItem item, string message, EwsAlarmEventType type, int priority) => ModifyAlarmItemState(item, EwsAlarmStateEnum.Acknowledged, message, type, priority);
        public EwsAlarmItem ActivateAlarmItem(EwsAlarmItem item, string message, EwsAlarmEventType type, int priority) => ModifyAlarmItemState(item, EwsAlarmStateEnum.Active, message, type, priority);
        public EwsAlarmItem ResetAlarmItem(EwsAlarmItem item, string message, EwsAlarmEventType type, int priority) => ModifyAlarmItemState(item, EwsAlarmStateEnum.Ready, message, type, priority);

        public EwsAlarmEventType AddAlarmEventType(string name, string description) =>
            Set(new EwsAlarmEventType { Name = name, Description = description }, Server.AlarmEventTypes.Add);
        public EwsAlarmEventType ModifyAlarmEventTypeDescription(EwsAlarmEventType item, string description) => Set(item, x => x.Description = description);

        public EwsSubscription AddSubscription(EwsSubscriptionStatusEnum status, params string[] altIds)
        {
            var subscription = new EwsSubscription { Status = status };
            subscription.ItemIds.AddRange(altIds);
            return Set(subscription, Server.Subscriptions.Add);
        }

        public void DeleteNotifications(EwsSubscription subscription) => subscription.Notifications.Clear();

        public void DeleteSubscription(List<EwsSubscription> subscriptions) => Server.Subscriptions.RemoveAll(subscriptions.Contains);
    }
}
