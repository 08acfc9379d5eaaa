/*
 * Serializable record of the latest version, a message and an update link.
 */
using System;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    [Serializable]
    [DataContract]
    public class UpdateInfo
    {
        [DataMember]
        public string LatestVersion { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public string UpdateLink { get; set; }
    }
}
