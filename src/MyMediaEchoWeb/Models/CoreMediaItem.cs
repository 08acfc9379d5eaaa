/*
 * Column mapping for LINQ to SQL with a database-generated ID, the owning client's ID, a checksum
 * and a file name.
 */
using System;
using System.Data.Linq.Mapping;

namespace MyMediaEchoWeb.Models
{
    public class CoreMediaItem
    {
        /// <summary>
        /// The column is named lowercase id, and the database supplies its value on insert.
        /// </summary>
        [Column(IsPrimaryKey = true, Name = "id", IsDbGenerated = true)]
        public Guid ID
        {
            get;
            set;
        }

        [Column]
        public Guid MediaClientID
        {
            get;
            set;
        }

        [Column]
        public string CheckSum
        {
            get;
            set;
        }

        [Column]
        public string FileName
        {
            get;
            set;
        }

    }
}
