/*
 * Base for processors that work on an EWS server, giving lazily created access to it from the
 * configured settings. DataAdapter connects once and keeps that adapter. EwsItemManager is built
 * with a pool whose factory opens a new connection on each pool miss, so the two share no adapter
 * unless a subclass assigns one.
 */
using Mongoose.Common;
using Mongoose.Common.Attributes;
using Mongoose.Ews.Server.Data;
using SmartConnector.Utilities.EwsServer;
using SxL.Common;
using System;

namespace SmartConnector.Utilities.Maintenance
{
    public abstract class SmartConnectorEwsServerProcessorBase
        : SmartConnectorUtilitiesProcessorBase
    {
        private EwsServerDataAdapter _dataAdapter;
        private EwsItemManager _ewsItemManager;

        public SmartConnectorEwsServerSettings SmartConnectorEwsServerSettings { get; set; }

        [ConfigurationIgnore]
        protected EwsServerDataAdapter DataAdapter
        {
            get
            {
                if (_dataAdapter != null) return _dataAdapter;

                try
                {
                    _dataAdapter = EwsServerDataAdapter.ConnectExisting(SmartConnectorEwsServerSettings.ServerName, SmartConnectorEwsServerSettings.Username, SmartConnectorEwsServerSettings.Password);
                }
                catch (ApplicationException ex)
                {
                    Logger.LogError(LogCategory.Processor, ex);
                }

                // A failed connect (ApplicationException) is logged and falls back to
                // CreateEwsServer; since the base hook returns null, the getter then returns null
                // and tries again on the next read.
                return _dataAdapter ?? (_dataAdapter = CreateEwsServer());
            }
            set { _dataAdapter = value; }
        }

        [ConfigurationIgnore]
        protected EwsItemManager EwsItemManager
        {
            get
            {
                if (_ewsItemManager != null) return _ewsItemManager;

                _ewsItemManager = new EwsItemManager(() =>
                {
                    return EwsServerDataAdapter.ConnectExisting(SmartConnectorEwsServerSettings.ServerName, SmartConnectorEwsServerSettings.Username, SmartConnectorEwsServerSettings.Password);
                });

                return _ewsItemManager;
            }
            set { _ewsItemManager = value; }
        }

        protected SmartConnectorEwsServerProcessorBase()
            : base()
        {
            SmartConnectorEwsServerSettings = new SmartConnectorEwsServerSettings();
        }

        /// <summary>
        /// Hook for subclasses that can create the server when none exists; the default null means
        /// there is no server.
        /// </summary>
        protected virtual EwsServerDataAdapter CreateEwsServer()
        {
            return null;
        }
    }
}
