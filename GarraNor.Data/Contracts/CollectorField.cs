/*
 * Data contract for one collector field: its name and its type, given as a type name such as
 * System.String.
 */
using System;
using System.Runtime.Serialization;

namespace GarraNor.Data.Contracts
{
    [DataContract]
    public sealed class CollectorField
    {
        [DataMember]
        public String FieldName { get; set; }
        [DataMember]
        public String FieldType { get; set; }
    }
}
