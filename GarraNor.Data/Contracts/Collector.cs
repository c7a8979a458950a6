/*
 * Data contract for a collector: its name, the class it queries (WMINamespace), a filter clause,
 * the ordered fields, and the collected rows whose values line up with those fields by position.
 */
using System;
using System.Runtime.Serialization;

namespace GarraNor.Data.Contracts
{
    [DataContract]
    public sealed class Collector
    {
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public String WMINamespace { get; set; }
        [DataMember]
        public String WhereClause { get; set; }
        [DataMember]
        public CollectorField[] Fields { get; set; }
        /// The collected rows, one value per field in each row.
        [DataMember]
        public object[][] FieldData { get; set; }
    }
}
