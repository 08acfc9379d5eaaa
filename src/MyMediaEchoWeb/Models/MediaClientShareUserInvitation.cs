/*
 * An email invitation to share a media client, mapped to the MediaClientShareUserInvitations table
 * and also serializable as a data contract. It records the inviting user, the client, its
 * creation, expiry and acceptance dates, and three int status columns.
 */
using System;
using System.Data.Linq.Mapping;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    [Serializable]
    [DataContract]
    [Table(Name = "MediaClientShareUserInvitations")]
    public class MediaClientShareUserInvitation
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
        public string Email
        {
            get;
            set;
        }

        [DataMember]
        [Column]
        public Guid FromUserID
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

        [DataMember]
        [Column]
        public DateTime DateCreated
        {
            get;
            set;
        }

        [DataMember]
        [Column]
        public DateTime DateExpires
        {
            get;
            set;
        }

        /// <summary>
        /// DateAccepted is not nullable, so an unaccepted invitation still holds a date,
        /// DateTime.MinValue on a new object.
        /// </summary>
        [DataMember]
        [Column]
        public DateTime DateAccepted
        {
            get;
            set;
        }

        /// <summary>
        /// Accepted, Cancelled and Expired are int columns rather than bools.
        /// </summary>
        [DataMember]
        [Column]
        public int Accepted
        {
            get;
            set;
        }

        [DataMember]
        [Column]
        public int Cancelled
        {
            get;
            set;
        }

        [DataMember]
        [Column]
        public int Expired
        {
            get;
            set;
        }
    }
}
