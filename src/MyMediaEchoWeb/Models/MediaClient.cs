/*
 * LINQ to SQL mapping for the MediaClients table, one row per client. Each row holds the client's
 * local and public address, a label, version and OS, first and last contact times, and several int
 * status columns.
 */
using System;
using System.Data.Linq.Mapping;

namespace MyMediaEchoWeb.Models
{
    [Table(Name="MediaClients")]
    public class MediaClient
    {

        /// <summary>
        /// The database fills id on insert, so a new object's ID is only the default Guid until
        /// then.
        /// </summary>
        [Column(IsPrimaryKey = true, Name = "id", IsDbGenerated = true)]
        public Guid ID
        {
            get;
            set;
        }

        /// <summary>
        /// LocalIP and LocalPort are separate columns; PublicIP further down has no port of its
        /// own.
        /// </summary>
        [Column]
        public string LocalIP
        {
            get;
            set;
        }
        [Column]
        public int LocalPort
        {
            get;
            set;
        }
        [Column]
        public string Label
        {
            get;
            set;
        }
        [Column]
        public DateTime LastHeard
        {
            get;
            set;
        }
        [Column]
        public DateTime FirstHeard
        {
            get;
            set;
        }
        [Column]
        public string Version
        {
            get;
            set;
        }
        [Column]
        public string OS
        {
            get;
            set;
        }
        /// <summary>
        /// Deleted, RequiresResync, UsePublicIP and SupportsPush are stored as int columns, not
        /// bool.
        /// </summary>
        [Column]
        public int Deleted
        {
            get;
            set;
        }
        [Column]
        public int RequiresResync
        {
            get;
            set;
        }
        [Column]
        public string PublicIP
        {
            get;
            set;
        }
        [Column]
        public int UsePublicIP
        {
            get;
            set;
        }
        [Column]
        public int SupportsPush
        {
            get;
            set;
        }
    }
}
