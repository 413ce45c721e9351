using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using Mongoose.Common;
using SmartConnector.Utilities;

namespace BRARETIA.PEP
{
    /// <summary>
    /// Runs the PMS link until cancelled: reconnects when the link drops, sends heartbeats, then
    /// reads PMS data.
    /// </summary>
    public class InterfaceProcessor : FiasProtocol.InterfaceProcessorBase
    {
        [Required]
        [DefaultValue(36002)]
        public int PortNumber { get; set; }

        public InterfaceProcessor()
        {
            // Copies this class's port to the base class so the base never starts without one.
            base.PortNumber = PortNumber;
        }

        protected override IEnumerable<Prompt> Execute_Subclass()
        {
            // Copied again here because the configured port may be set after construction.
            base.PortNumber = PortNumber;

            GetGrmsFileInfo();
            GetServerEndPoint();
            GetConnectionInfo();

            while (!IsCancellationRequested)
            {
                while (!Fias.ConnectionAlive)
                {
                    Fias.ConnectionAlive = CreateConnection();
                    // Cancellation is checked after every attempt, so shutdown does not wait out
                    // the retry delay.
                    if (IsCancellationRequested)
                        return TerminateLink();

                    // The retry interval is in seconds.
                    if (!Fias.ConnectionAlive)
                        Thread.Sleep(PmsConnectionRetryInterval * 1000);
                }

                // for pms see if we are doing a database swap
                // if we are doing a database swap, it the pms was offline and we aren't going to send anything
                // only receive from the pms
                if (!Fias.DatabaseSwapFlag)
                    SendHeartbeat();

                // receive from the pms
                ReadData();

                // if the connection dies, try to reconnect right away
            }

            return TerminateLink();
        }

        /// <summary>
        /// Sends the closing record only over a live link, but always records the last connection
        /// info.
        /// </summary>
        private IEnumerable<Prompt> TerminateLink()
        {
            if (Fias.ConnectionAlive)
                SendRequestedData(Fias.LeString(DateTime.Now));

            UpdateLastConnectionInfo();

            return new List<Prompt>();
        }
    }
}
