/*
 * A data-contract payload with three string members: a public key, a server version and an OS
 * description.
 */
using System;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    [Serializable]
    [DataContract]
    public class InitializeInfo
    {
        [DataMember]
        public String PublicKey
        {
            get;
            set;
        }

        [DataMember]
        public String ServerVersion
        {
            get;
            set;
        }

        [DataMember]
        public String OS
        {
            get;
            set;
        }
    }
}
