/*
 * Carries one IP scan range (its ID, site name, start and end address text, and enabled flag) as a
 * data contract for serialization.
 */
using System.Runtime.Serialization;

namespace GarraNor.Data.Contracts
{
    [DataContract]
    public sealed class ScanRange
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public string SiteName { get; set; }
        [DataMember]
        public string StartIP { get; set; }
        [DataMember]
        public string EndIP { get; set; }
        [DataMember]
        public bool Enabled { get; set; }
    }
}
