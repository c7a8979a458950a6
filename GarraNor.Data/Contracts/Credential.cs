/*
 * Data contract for one stored login: the numeric ID that a device records as its credential set,
 * the account, password and domain, and the NTLM, Standard and SSH flags.
 */
using System;
using System.Runtime.Serialization;

namespace GarraNor.Data.Contracts
{
    [DataContract]
    public sealed class Credential
    {
        [DataMember]
        public int CredentialID { get; set; }
        [DataMember]
        public String Username { get; set; }
        [DataMember]
        public String Password { get; set; }
        [DataMember]
        public String Domain { get; set; }
        [DataMember]
        public bool NTLM { get; set; }
        [DataMember]
        public bool Standard { get; set; }
        [DataMember]
        public bool SSH { get; set; }
    }
}
