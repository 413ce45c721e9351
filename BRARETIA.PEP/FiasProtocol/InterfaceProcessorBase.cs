using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mongoose.Common;
using SmartConnector.Utilities;
using SxL.Common;

namespace FiasProtocol
{
    /// <summary>
    /// The PMS side of the FIAS link: connects over TCP, exchanges the link records and keeps the
    /// booking records for the server manager.
    /// </summary>
    public abstract class InterfaceProcessorBase : SmartConnectorUtilitiesProcessorBase
    {
        private FileInfo _grmsFile;
        private IPEndPoint _serverEndPoint;
        private DateTime? _lastConnection;
        private TcpClient _client;
        private string _received = "";

        [Required]
        [DefaultValue("127.0.0.1")]
        public string PmsAddress { get; set; }

        /// <summary>
        /// Seconds between two connection attempts.
        /// </summary>
        [Required]
        [DefaultValue(10)]
        public int PmsConnectionRetryInterval { get; set; }

        [Required]
        [DefaultValue("GRMS.txt")]
        public string GrmsFilePath { get; set; }

        /// <summary>
        /// The port the end point uses; the subclass copies its own setting into it.
        /// </summary>
        protected int PortNumber { get; set; }

        protected Fias Fias => Fias.Current;

        /// <summary>
        /// The GRMS file keeps the link's connection info across restarts.
        /// </summary>
        protected void GetGrmsFileInfo() => _grmsFile = new FileInfo(GrmsFilePath);

        protected void GetServerEndPoint() => _serverEndPoint = new IPEndPoint(IPAddress.Parse(PmsAddress), PortNumber);

        /// <summary>
        /// Reads when the link last ended, if the GRMS file tells.
        /// </summary>
        protected void GetConnectionInfo()
        {
            _grmsFile.Refresh();
            if (_grmsFile.Exists && DateTime.TryParse(File.ReadAllText(_grmsFile.FullName), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastConnection))
                _lastConnection = lastConnection;
        }

        /// <summary>
        /// Connects and sends LS; after an earlier link, bookings may have been missed, so DR asks
        /// the PMS for its database.
        /// </summary>
        protected bool CreateConnection()
        {
            _client = new TcpClient();
            try
            {
                _client.Connect(_serverEndPoint);
            }
            catch (SocketException ex)
            {
                Logger.LogError(LogCategory.Processor, $"The PMS at {_serverEndPoint} cannot be reached.", ex);
                _client.Dispose();
                return false;
            }

            _received = "";
            SendRequestedData(Fias.LsString(DateTime.Now));
            if (_lastConnection != null)
                SendRequestedData(Fias.DrString(DateTime.Now));
            return true;
        }

        protected void SendHeartbeat() => SendRequestedData(Fias.LaString(DateTime.Now));

        /// <summary>
        /// Waits three seconds at most for data, then handles every complete record received; a
        /// partial record waits for its rest.
        /// </summary>
        protected void ReadData()
        {
            try
            {
                if (!Fias.ConnectionAlive || !_client.Client.Poll(3000000, SelectMode.SelectRead))
                    return;

                var buffer = new byte[4096];
                var count = _client.Client.Receive(buffer);
                if (count == 0)
                {
                    EndLink();
                    return;
                }

                _received += Encoding.ASCII.GetString(buffer, 0, count);
                int end;
                while (Fias.ConnectionAlive && (end = _received.IndexOf(Fias.Etx)) >= 0)
                {
                    var start = _received.LastIndexOf(Fias.Stx, end) + 1;
                    var record = FiasRecord.Parse(_received.Substring(start, end - start));
                    _received = _received.Substring(end + 1);
                    HandleRecord(record);
                }
            }
            catch (SocketException ex)
            {
                Logger.LogError(LogCategory.Processor, ex);
                EndLink();
            }
        }

        private void HandleRecord(FiasRecord record)
        {
            switch (record.Type)
            {
                case "LS":
                    var now = DateTime.Now;
                    SendRequestedData(Fias.LdString(now) + string.Concat(Fias.BookingFields.Keys.Select(Fias.LrString)) + Fias.LaString(now));
                    break;
                case "LE":
                    EndLink();
                    break;
                case "DS":
                    Fias.DatabaseSwapFlag = true;
                    break;
                case "DE":
                    Fias.DatabaseSwapFlag = false;
                    break;
                case "GI":
                case "GO":
                case "GC":
                    if (Fias.IsPepExtension)
                        Fias.Bookings.Enqueue(record);
                    break;
            }
        }

        protected void SendRequestedData(string data)
        {
            try
            {
                _client.GetStream().Write(Encoding.ASCII.GetBytes(data));
            }
            catch (IOException ex)
            {
                Logger.LogError(LogCategory.Processor, ex);
                EndLink();
            }
        }

        /// <summary>
        /// Writes the time now into the GRMS file as the last connection, and ends the link.
        /// </summary>
        protected void UpdateLastConnectionInfo()
        {
            File.WriteAllText(_grmsFile.FullName, DateTime.Now.ToString("o"));
            EndLink();
        }

        /// <summary>
        /// Closes the socket; the next connection asks the PMS for the bookings missed since.
        /// </summary>
        private void EndLink()
        {
            _client?.Dispose();
            Fias.ConnectionAlive = false;
            _lastConnection = DateTime.Now;
        }
    }
}
