using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace FiasProtocol
{
    /// <summary>
    /// State of the PMS link, one for the whole process, which the interface and server manager
    /// processors share; and the text of the FIAS records: STX, record type, fields each ended by
    /// '|', ETX.
    /// </summary>
    public class Fias
    {
        public const char Stx = '\x02';
        public const char Etx = '\x03';

        public static Fias Current { get; } = new Fias();

        /// <summary>
        /// The fields read from each booking record, as the LR records name them.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> BookingFields = new Dictionary<string, string> { ["GI"] = "RNGN", ["GO"] = "RN", ["GC"] = "RNROGN" };

        public bool ConnectionAlive { get; set; }

        /// <summary>
        /// Set between the PMS's DS and DE, while it resends its database.
        /// </summary>
        public bool DatabaseSwapFlag { get; set; }

        /// <summary>
        /// Set by the server manager; bookings are kept for it only while it is set.
        /// </summary>
        public bool IsPepExtension { get; set; }

        /// <summary>
        /// Booking records (GI, GO, GC) received and not yet taken by the server manager.
        /// </summary>
        public ConcurrentQueue<FiasRecord> Bookings { get; } = new ConcurrentQueue<FiasRecord>();

        public string LsString(DateTime time) => Record("LS", time);
        public string LaString(DateTime time) => Record("LA", time);
        public string LeString(DateTime time) => Record("LE", time);
        public string LdString(DateTime time) => Record("LD", time, "V#1.0");
        public string DrString(DateTime time) => Record("DR", time);
        public string LrString(string recordType) => Record("LR", "RI" + recordType, "FL" + BookingFields[recordType]);

        private static string Record(string type, DateTime time, params string[] fields) =>
            Record(type, fields.Prepend("TI" + time.ToString("HHmmss")).Prepend("DA" + time.ToString("yyMMdd")).ToArray());

        private static string Record(string type, params string[] fields) => Stx + type + "|" + string.Concat(fields.Select(x => x + "|")) + Etx;
    }

    /// <summary>
    /// A received record: its type and its fields by their two-letter id.
    /// </summary>
    public class FiasRecord
    {
        public string Type { get; private set; }
        public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Reads the text between STX and ETX, e.g. "GI|RN101|GNSmith|".
        /// </summary>
        public static FiasRecord Parse(string text)
        {
            var parts = text.Split('|');
            var record = new FiasRecord { Type = parts[0] };
            foreach (var part in parts.Skip(1).Where(x => x.Length >= 2))
                record.Fields[part.Substring(0, 2)] = part.Substring(2);
            return record;
        }
    }
}
