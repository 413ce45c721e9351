/*
 * Holds the settings used to reach an EWS server: its name, endpoint address and realm, each
 * required and with a default value, plus a required username and password marked with
 * EncryptedString.
 */
using Mongoose.Common.Attributes;
using SxL.Common;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace SmartConnector.Utilities.EwsServer
{
    public class SmartConnectorEwsServerSettings : ITraversable
    {
        [DefaultValue("Smart Connector EWS Server")]
        [Required]
        public string ServerName { get; set; }

        [DefaultValue("http://localhost:51337/EcoStruxure/DataExchange")]
        [Required]
        public string ServerAddress { get; set; }

        [DefaultValue("Default")]
        [Required]
        public string Realm { get; set; }

        [EncryptedString]
        [Required]
        public string Username { get; set; }

        [EncryptedString]
        [Required]
        public string Password { get; set; }
    }
}
