/*
 * Tracks one user's app and skill installs in the UserInstalls table, with int install columns,
 * last-used times and use counts, and also serializes as a data contract.
 */
using System;
using System.Data.Linq.Mapping;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    [Serializable]
    [DataContract]
    [Table(Name = "UserInstalls")]
    public class UserInstalls
    {
        /// <summary>
        /// The database generates the id column on insert.
        /// </summary>
        [DataMember]
        [Column(IsPrimaryKey = true, Name = "id", IsDbGenerated = true)]
        public Guid ID { get; set; }

        [DataMember]
        [Column]
        public Guid UserID { get; set; }

        /// <summary>
        /// AppInstalled and SkillInstalled are stored as ints, not bools.
        /// </summary>
        [DataMember]
        [Column]
        public int AppInstalled { get; set; }

        [DataMember]
        [Column]
        public int SkillInstalled { get; set; }

        /// <summary>
        /// AppLastUsed and SkillLastUsed are nullable, so they can hold null, unlike the DateTime
        /// columns elsewhere in these models.
        /// </summary>
        [DataMember]
        [Column]
        public DateTime? AppLastUsed { get; set; }

        [DataMember]
        [Column]
        public DateTime? SkillLastUsed { get; set; }

        /// <summary>
        /// Both use counts are ints that start at 0.
        /// </summary>
        [DataMember]
        [Column]
        public int SkillUseCount { get; set; }

        [DataMember]
        [Column]
        public int AppUseCount { get; set; }
    }
}
