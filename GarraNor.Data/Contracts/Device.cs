/*
 * Holds a device's ID, name, addresses, site and credentials as a data contract, and every
 * property except Method is serialized.
 */
#region Usings

using System;
using System.Runtime.Serialization;

#endregion

namespace GarraNor.Data.Contracts
{
    [DataContract]
    public sealed class Device
    {
        [DataMember]
        public Int64 DeviceID { get; set; }
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public String[] IPAddress { get; set; }
        [DataMember]
        public Int64 SiteID { get; set; }
        [DataMember]
        public Credential Credentials { get; set; }
        /// <summary>
        /// Lacking DataMember, Method is skipped by serialization and holds its default, Windows,
        /// after deserialization.
        /// </summary>
        public ConnectionMethod Method { get; set; }

        public Device()
        { }

        public enum ConnectionMethod
        {
            Windows,
            UNIX
        }

    }
}
