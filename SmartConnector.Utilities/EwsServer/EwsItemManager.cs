/*
 * Creates or updates items on an EWS server through EwsServerDataAdapter, matched by alternate id
 * (alarm event types by name), and also raises alarm events, sets value states and values, and
 * deletes subscription notifications. Most public methods read DataAdapter once into a local
 * variable, work on that adapter and, when a pool exists, hand it back with PutObject before
 * returning. Several Ensure methods add a missing item, or on an existing one turn auto-commit
 * off, change only the fields that differ and commit once. An instance either uses one assigned
 * adapter or draws adapters from a pool built from a factory.
 */
using Ews.Common;
using Mongoose.Ews.Server.Data;
using SxL.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartConnector.Utilities.EwsServer
{
    public class EwsItemManager
        : IDisposable
    {
        /// <summary>
        /// Used only when no pool exists; it is also the one adapter that Dispose closes directly.
        /// </summary>
        private EwsServerDataAdapter _dataAdapter;
        
        public EwsServerDataAdapter DataAdapter
        {
            get
            {
                // ObjectPool is only used if a method is passed in as a parameter to the constructor
                if (DataAdapterPool == null)
                {
                    return _dataAdapter;
                }

                // With a pool, every read takes a separate adapter, or a new one when the pool is
                // empty, so each method reads this once and returns that same adapter.
                return DataAdapterPool.GetObject();
            }
            set
            {
                // The setter only matters without a pool, because once DataAdapterPool is set the
                // getter ignores this field.
                _dataAdapter = value;
            }
        }

        /// <summary>
        /// Setting this to null sends the getter back to the assigned _dataAdapter.
        /// </summary>
        public ObjectPool<EwsServerDataAdapter> DataAdapterPool { get; set; }

        /// <summary>
        /// No pool is created here, so DataAdapter must be assigned before any method is called.
        /// </summary>
        public EwsItemManager()
        { }

        public EwsItemManager(Func<EwsServerDataAdapter> createDataAdapter)
        {
            // The pool calls the factory only when it holds no free adapter; a null factory makes
            // the pool constructor throw ArgumentNullException.
            DataAdapterPool = new ObjectPool<EwsServerDataAdapter>(createDataAdapter);
        }

        public EwsContainerItem EnsureContainerItem(string altId, string name, string description = null, EwsContainerTypeEnum type = EwsContainerTypeEnum.Folder, EwsContainerItem parent = null)
        {
            Logger.LogTrace("EwsItemManager", $"EnsureContainerItem - altId: {altId}, name: {name}, description: {description}, type: {type}, parent: {parent.ToJSON()}");

            // Read once so that every step uses the same adapter and that adapter is the one
            // handed back to the pool.
            EwsServerDataAdapter localDataAdapter = DataAdapter;

            var item = localDataAdapter.ContainerItems.FirstOrDefault(x => x.AlternateId == altId);

            if (item == null)
            {
                var result = localDataAdapter.AddContainerItem(altId, name, description, type, parent);
                DataAdapterPool?.PutObject(localDataAdapter);
                return result;
            }
            // Update existing container
            localDataAdapter.AutoCommit = false;

            // Each field is compared and changed only if it differs, and item takes the returned
            // value so later comparisons see the update. Because description and type have
            // defaults, a call that omits them sets an existing container's description to null
            // and its type to Folder.
            if (item.Name != name)
            {
                item = localDataAdapter.ModifyContainerItemName(item, name);
            }
            if (item.Description != description)
            {
                item = localDataAdapter.ModifyContainerItemDescription(item, description);
            }
            if (item.Type != type)
            {
                item = localDataAdapter.ModifyContainerItemType(item, type);
            }
            // A null parent leaves the current parent in place; parents are compared by alternate
            // id, not by reference.
            if (parent != null && item.Parent.AlternateId != parent.AlternateId)
            {
                localDataAdapter.ModifyContainerItemParent(item, parent);
            }

            // All the changes above are saved by this single commit; auto-commit is turned back on
            // afterwards so the adapter returns to its normal mode for the next caller.
            localDataAdapter.CommitChanges();
            localDataAdapter.AutoCommit = true;

            DataAdapterPool?.PutObject(localDataAdapter);

            return item;
        }

        public EwsEnumItem EnsureEnumItem(string altId, string name, EwsContainerItem parent = null)
        {
            Logger.LogTrace("EwsItemManager", $"EnsureEnumItem - altId: {altId}, name: {name}, parent: {(parent != null ? parent.AlternateId : "None")}");

            EwsServerDataAdapter localDataAdapter = DataAdapter;

            var item = localDataAdapter.EnumItems.FirstOrDefault(x => x.AlternateId == altId);

            if (item == null)
            {
                var result = localDataAdapter.AddEnumItem(altId, name, parent);
                DataAdapterPool?.PutObject(localDataAdapter);
                return result;
            }
            // Update existing enum
            if (parent != null && item.Parent.AlternateId != parent.AlternateId)
            {
                // An existing enum keeps its name; only its parent can change, and that change is
                // saved with auto-commit left on.
                localDataAdapter.ModifyEnumItemParent(item, parent);
            }

            DataAdapterPool?.PutObject(localDataAdapter);

            return item;
        }

        /// <summary>
        /// Adds the value to an existing enum unless the enum already has a value with that number,
        /// and returns the enum's value for that number.
        /// </summary>
        public EwsEnumItemValue EnsureEnumValueItem(string altId, int value, string text, string enumItemAltId)
        {
            Logger.LogTrace("EwsItemManager", $"EnsureEnumValueItem - Parent enum: {enumItemAltId}, altId: {altId}, value: {value}, text: {text}");

            EwsServerDataAdapter localDataAdapter = DataAdapter;

            // An existing value is matched by its number, so a call with a known number and
            // different text returns the stored value with its old text.
            var enumItem = localDataAdapter.EnumItems.FirstOrDefault(x => x.AlternateId == enumItemAltId);
            if (enumItem != null)
            {
                // When no value has that number, the new value is taken as the last entry of the
                // updated enum. Example: for an enum holding values 0 and 1, a call with 1 returns
                // the stored value, while a call with 2 adds it and returns the entry at the end.
                var result = enumItem.Values.FirstOrDefault(x => x.Value == value) ?? localDataAdapter.ModifyEnumItemAddValue(enumItemAltId, text, value).Values.Last();
                DataAdapterPool?.PutObject(localDataAdapter);

                return result;
            }

            Logger.LogTrace("EwsItemManager", $"Could not find specified enum item, therefore, no enum item values were added");

            DataAdapterPool?.PutObject(localDataAdapter);
            // A missing enum gives a new empty EwsEnumItemValue, so callers receive an object
            // rather than null.
            return new EwsEnumItemValue();
        }

        public EwsValueItem EnsureValueItem(string altId, string name, string description = null, EwsValueTypeEnum type = EwsValueTypeEnum.Double, EwsValueWriteableEnum writeable = EwsValueWriteableEnum.ReadOnly, EwsValueForceableEnum forceable = EwsValueForceableEnum.NotForceable, EwsValueStateEnum state = EwsValueStateEnum.Good, string unit = null, string enumId = null, EwsContainerItem parent = null)
        {
            Logger.LogTrace("EwsItemManager", $"EnsureValueItem - altId: {altId}, name: {name}, description: {description}, type: {type}, writeable: {writeable}, forceable: {forceable}, state: {state}, unit: {unit}, enumId: {enumId}, parent: {(parent != null ? parent.AlternateId : "None")}");

            EwsServerDataAdapter localDataAdapter = DataAdapter;

            var item = localDataAdapter.ValueItems.FirstOrDefault(x => x.AlternateId == altId);
            // The enum is resolved before the existence check so that both the add path and the
            // update path can use it; when no enum matches enumId, enumItem is null.
            var enumItem = localDataAdapter.EnumItems.FirstOrDefault(x => x.AlternateId == enumId);

            if (item == null)
            {
                var result = localDataAdapter.AddValueItem(altId, name, description, type, writeable, forceable, state, unit, parent, enumItem);
                DataAdapterPool?.PutObject(localDataAdapter);
                return result;
            }
            // Update existing value
            localDataAdapter.AutoCommit = false;

            // As with containers, omitted optional arguments are also applied: an existing value
            // item given no description, unit, type, writeable, forceable or state gets null,
            // null, Double, ReadOnly, NotForceable and Good.
            if (item.Name != name)
            {
                item = localDataAdapter.ModifyValueItemName(item, name);
            }
            if (item.Description != description)
            {
                item = localDataAdapter.ModifyValueItemDescription(item, description);
            }
            if (item.Type != type)
            {
                item = localDataAdapter.ModifyValueItemType(item, type);
            }
            if (item.Writeable != writeable)
            {
                item = localDataAdapter.ModifyValueItemWriteable(item, writeable);
            }
            if (item.Forceable != forceable)
            {
                item = localDataAdapter.ModifyValueItemForceable(item, forceable);
            }
            if (item.State != state)
            {
                item = localDataAdapter.ModifyValueItemState(item, state);
            }
            if (item.Unit != unit)
            {
                item = localDataAdapter.ModifyValueItemUnit(item, unit);
            }
            // Changes the enum only when the target enum exists.
            if (item.Enum?.AlternateId != enumId && enumItem != null)
            {
                item = localDataAdapter.ModifyValueItemEnum(item, enumItem);
            }
            // A null parent keeps the current parent; otherwise the parent changes only when the
            // alternate ids differ.
            if (parent != null && item.Parent.AlternateId != parent.AlternateId)
            {
                item = localDataAdapter.ModifyValueItemParent(item, parent);
            }

            // All the value item changes above are saved by this one commit.
            localDataAdapter.CommitChanges();
            localDataAdapter.AutoCommit = true;

            DataAdapterPool?.PutObject(localDataAdapter);

            return item;
        }

        public EwsHistoryItem EnsureHistoryItem(string altId, string name, string description, EwsValueItem valueItem, EwsContainerItem parent = null)
        {
            Logger.LogTrace("EwsItemManager", $"EnsureHistoryItem - altId: {altId}, name: {name}, description: {description}, valueItem: {(valueItem != null ? valueItem.AlternateId : "None")}, parent: {(parent != null ? parent.AlternateId : "None")}");

            EwsServerDataAdapter localDataAdapter = DataAdapter;

            var item = localDataAdapter.HistoryItems.FirstOrDefault(x => x.AlternateId == altId);

            if (item == null)
            {
                var result = localDataAdapter.AddHistoryItem(altId, name, description, valueItem, true, parent);
                DataAdapterPool?.PutObject(localDataAdapter);
                return result;
            }
            // Update existing history
            localDataAdapter.AutoCommit = false;

            // Only name, description and parent are reconciled; an existing history item keeps its
            // value item.
            if (item.Name != name)
            {
                item = localDataAdapter.ModifyHistoryItemName(item, name);
            }
            if (item.Description != description)
            {
                item = localDataAdapter.ModifyHistoryItemDescription(item, description);
            }
            if (parent != null && item.Parent.AlternateId != parent.AlternateId)
            {
                localDataAdapter.ModifyHistoryItemParent(item, parent);
            }

            localDataAdapter.CommitChanges();
            localDataAdapter.AutoCommit = true;

            DataAdapterPool?.PutObject(localDataAdapter);

            return item;
        }

        public EwsAlarmItem EnsureAlarmItem(string altId, string name, string description = null, EwsValueItem valueItem = null, EwsContainerItem parent = null, AlarmTransitionModel alarmTransitionModel = AlarmTransitionModel.Generic)
        {
            Logger.LogTrace("EwsItemManager", $"EnsureAlarmItem - altId: {altId}, name: {name}, description: {description}, valueItem: {(valueItem != null ? valueItem.AlternateId : "None")}, parent: {(parent != null ? parent.AlternateId : "None")}, alarmTransitionModel: {alarmTransitionModel}");

            EwsServerDataAdapter localDataAdapter = DataAdapter;

            var item = localDataAdapter.AlarmItems.FirstOrDefault(x => x.AlternateId == altId);

            if (item == null)
            {
                var result = localDataAdapter.AddAlarmItem(altId, name, description, valueItem, alarmTransitionModel, parent);
                DataAdapterPool?.PutObject(localDataAdapter);
                return result;
            }
            // Update existing alarm
            localDataAdapter.AutoCommit = false;

            // valueItem and alarmTransitionModel are used only when creating; an existing alarm
            // keeps its own.
            if (item.Name != name)
            {
                item = localDataAdapter.ModifyAlarmItemName(item, name);
            }
            if (item.Description != description)
            {
                item = localDataAdapter.ModifyAlarmItemDescription(item, description);
            }
            if (parent != null && item.Parent.AlternateId != parent.AlternateId)
            {
                item = localDataAdapter.ModifyAlarmItemParent(item, parent);
            }

            localDataAdapter.CommitChanges();
            localDataAdapter.AutoCommit = true;

            DataAdapterPool?.PutObject(localDataAdapter);

            return item;
        }

        /// <summary>
        /// Computed on each read: every access calls EnsureAlarmEventType, which finds or creates
        /// this named type on an adapter of its own, separate from any adapter the caller already
        /// holds.
        /// </summary>
        private EwsAlarmEventType DefaultAlarmEventType => EnsureAlarmEventType("Default AlarmEvent Type", "Default Alarm Event Type");

        public EwsAlarmEventType EnsureAlarmEventType(string name, string description)
        {
            Logger.LogTrace("EwsItemManager", $"EnsureAlarmEventType - name: {name}, description: {description}");

            EwsServerDataAdapter localDataAdapter = DataAdapter;

            // Event types are matched by name, so here only the description can change, and it is
            // saved with auto-commit left on.
            var item = localDataAdapter.AlarmEventTypes.FirstOrDefault(x => x.Name == name);

            if (item == null)
            {
                var result = localDataAdapter.AddAlarmEventType(name, description);
                DataAdapterPool?.PutObject(localDataAdapter);
                return result;
            }
            else if (item.Description != description)
            {
                item = localDataAdapter.ModifyAlarmEventTypeDescription(item, description);
            }

            DataAdapterPool?.PutObject(localDataAdapter);

            return item;
        }

        public EwsAlarmItem CreateAlarmEvent(EwsAlarmItem alarmItem, EwsAlarmStateEnum state, string message = "Generic Alarm", int priority = 100, EwsAlarmEventType type = null)
        {
            Logger.LogTrace("EwsItemManager", $"CreateAlarmEvent - alarmItem: {alarmItem.AlternateId}, state: {state}, message: {message}, priority: {priority}, type: {type?.Name}");

            // An alarm already in the requested state is returned unchanged, with no event
            // recorded and no adapter taken. Example: asking for Active on an Active alarm does
            // nothing.
            if (alarmItem.State == state)
            {
                return alarmItem;
            }

            EwsServerDataAdapter localDataAdapter = DataAdapter;

            EwsAlarmItem result;

            // Acknowledged, Active and Ready each use their own adapter call, and every other
            // state goes through ModifyAlarmItemState. In each branch the default event type is
            // fetched only when type is null.
            switch (state)
            {
                case EwsAlarmStateEnum.Acknowledged:
                    result = localDataAdapter.AcknowledgeAlarmItem(alarmItem, message, type ?? DefaultAlarmEventType, priority);
                    break;
                case EwsAlarmStateEnum.Active:
                    result = localDataAdapter.ActivateAlarmItem(alarmItem, message, type ?? DefaultAlarmEventType, priority);
                    break;
                case EwsAlarmStateEnum.Ready:
                    result = localDataAdapter.ResetAlarmItem(alarmItem, message, type ?? DefaultAlarmEventType, priority);
                    break;
                default:
                    result = localDataAdapter.ModifyAlarmItemState(alarmItem, state, message, type: type ?? DefaultAlarmEventType, priority: priority);
                    break;
            }

            DataAdapterPool?.PutObject(localDataAdapter);

            return result;
        }

        public void DeleteSubscriptionNotifications(IEnumerable<EwsSubscription> subscriptions = null)
        {
            EwsServerDataAdapter localDataAdapter = DataAdapter;

            try
            {
                Logger.LogTrace("EwsItemManager", $"DeleteSubscriptionNotifications");

                localDataAdapter.AutoCommit = false;

                // Null means every subscription on the server.
                if (subscriptions == null)
                {
                    subscriptions = localDataAdapter.Subscriptions.ToList();
                }

                // An existing list is reused, otherwise the sequence is copied once, because it is
                // walked twice below.
                var subscriptionList = subscriptions as IList<EwsSubscription> ?? subscriptions.ToList();
                // Notifications are deleted for every subscription, whether it is Connected or
                // not.
                foreach (var subscription in subscriptionList)
                {
                    localDataAdapter.DeleteNotifications(subscription);
                }
                if (subscriptionList.Count > 0)
                {
                    // Only subscriptions not in the Connected state are deleted. Example: with
                    // three subscriptions of which one is Connected, all three lose their
                    // notifications and two are removed.
                    localDataAdapter.DeleteSubscription(subscriptionList.Where(a => a.Status != EwsSubscriptionStatusEnum.Connected).ToList());
                }

                // Both kinds of deletion are committed together.
                localDataAdapter.CommitChanges();
                localDataAdapter.AutoCommit = true;
            }
            catch (System.Data.SqlClient.SqlException)
            {
                // The adapter goes back with auto-commit on, and the caller sees the error.
                localDataAdapter.AutoCommit = true;
                DataAdapterPool?.PutObject(localDataAdapter);
                throw;
            }

            DataAdapterPool?.PutObject(localDataAdapter);
        }

        public void SetValueItemsState(EwsValueStateEnum valueState, IEnumerable<EwsContainerItem> containerItems = null)
        {
            EwsServerDataAdapter localDataAdapter = DataAdapter;

            localDataAdapter.AutoCommit = false;

            // Null updates every value item on the server; otherwise only the ValueItems of each
            // given container are updated.
            if (containerItems == null)
            {
                // ToList takes a snapshot so that the collection is not enumerated while states
                // are being changed; all changes are committed together below.
                foreach (var valueItem in localDataAdapter.ValueItems.ToList())
                {
                    localDataAdapter.ModifyValueItemState(valueItem.AlternateId, valueState);
                }
            }
            else
            {
                foreach (var containerItem in containerItems.ToList())
                {
                    foreach (var valueItem in containerItem.ValueItems.ToList())
                    {
                        localDataAdapter.ModifyValueItemState(valueItem.AlternateId, valueState);
                    }
                }
            }
            localDataAdapter.CommitChanges();
            localDataAdapter.AutoCommit = true;

            DataAdapterPool?.PutObject(localDataAdapter);

        }

        public EwsValueItem SetValueItemValue(string altId, object value, EwsValueStateEnum valueState = EwsValueStateEnum.Good)
        {
            Logger.LogTrace("EwsItemManager", $"SetValueItemValue - altId: {altId}, value: {value}, state: {valueState}");

            EwsServerDataAdapter localDataAdapter = DataAdapter;

            // The cast to dynamic makes the ModifyValueItemValue overload be chosen at run time
            // from the value's actual type, so a boxed double binds as a double and not as object.
            var result = localDataAdapter.ModifyValueItemValue(altId, (dynamic)value, valueState);
            DataAdapterPool?.PutObject(localDataAdapter);

            return result;
        }

        public void Dispose()
        {
            // Disposes the assigned adapter and the pool, and the pool disposes the adapters it
            // holds at that moment; adapters still held by callers are not in it.
            _dataAdapter?.Dispose();
            DataAdapterPool?.Dispose();
        }
    }
}
