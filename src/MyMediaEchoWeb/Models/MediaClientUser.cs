/*
 * Links a user to a media client in the MediaClientUsers table, with int Active and Owner columns,
 * and also serializes as a data contract.
 */
using System;
using System.Data.Linq.Mapping;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    [Serializable]
    [DataContract]
    [Table(Name = "MediaClientUsers")]
    public class MediaClientUser
    {
        /// <summary>
        /// The database generates the id column on insert.
        /// </summary>
        [DataMember]
        [Column(IsPrimaryKey = true, Name = "id", IsDbGenerated = true)]
        public Guid ID
        {
            get;
            set;
        }

        [DataMember]
        [Column]
        public Guid UserID
        {
            get;
            set;
        }

        [DataMember]
        [Column]
        public Guid MediaClientID
        {
            get;
            set;
        }

        /// <summary>
        /// Active and Owner are stored as ints, not bools.
        /// </summary>
        [DataMember]
        [Column]
        public int Active
        {
            get;
            set;
        }

        [DataMember]
        [Column]
        public int Owner
        {
            get;
            set;
        }
    }
}
