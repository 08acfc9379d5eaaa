/*
 * A base data contract that gives each record a fresh random ID and a local creation timestamp,
 * and leaves Index at 0; LearnableSubstitution derives from it.
 */
using System;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{

    [Serializable]
    [DataContract]
    public class Record
    {
        [DataMember]
        public Guid ID { get; set; } = System.Guid.NewGuid();

        [DataMember]
        public DateTime TimeStamp { get; set; }  = DateTime.Now;

        [DataMember]
        public ulong Index { get; set; }

    }
}
