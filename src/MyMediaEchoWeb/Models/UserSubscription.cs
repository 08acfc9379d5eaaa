/*
 * Maps one row of the UserSubscriptions table through LINQ to SQL attributes and can also be
 * serialized as a data contract. The id column is the primary key and is generated by the
 * database. Columns declared without a name take their property names.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    [Serializable]
    [DataContract]
    [Table(Name = "UserSubscriptions")]
    public class UserSubscription
    {
        [DataMember]
        [Column(Name = "id", IsPrimaryKey = true, IsDbGenerated = true)]
        public Guid ID { get; set; }
        [DataMember]
        [Column]
        public Guid UserID { get; set; }
        [DataMember]
        [Column]
        public string PaymentGateway { get; set; }
        [DataMember]
        [Column]
        public int OrderID { get; set; }
        [DataMember]
        [Column]
        public string Label { get; set; }
        [DataMember]
        [Column]
        public string PaymentReference { get; set; }
        [DataMember]
        [Column]
        public DateTime DateCreated { get; set; }
        [DataMember]
        [Column]
        public DateTime DateStart { get; set; }
        [DataMember]
        [Column]
        public DateTime DateEnd { get; set; }
        [DataMember]
        [Column]
        public int IsTrial { get; set; }
        //Is the OrderID a member of a family plan?
        [DataMember]
        [Column]
        public int FamilyShares { get; set; }

        //The total number of servers that can be used by this subscription
        [DataMember]
        [Column]
        public int MediaServers { get; set; }
        /// <summary>
        /// Has no Column attribute, so it is serialized as a data member but is never read from or
        /// written to the table.
        /// </summary>
        [DataMember]
        public bool NoSubscription { get; set; }
    }
}
