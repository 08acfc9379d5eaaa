/*
 * A serializable user-facing notice with its own ID, context, type, title, description and
 * timestamp. Three constructors fill the fields from given values or defaults. Clone returns a
 * shallow copy.
 */
using System;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    [Serializable]
    [DataContract]
    public class Message
    {
        public enum Contexts { Dashboard = 0, WatchFolder = 1, iTunes = 2, Streaming=3, All=4};
        /// <summary>
        /// Hidden is -1, outside the 0 to 2 range used by the other types.
        /// </summary>
        public enum MessageTypes { Information = 0, Warning = 1, Error = 2, Hidden = -1};
        public static class Severities { public const int High = 0; } // passed as the help message id: names no help entry

        [DataMember]
        public Guid ID
        {
            get;
            set;
        }
        /// <summary>
        /// No constructor sets Index, so it stays 0 until assigned.
        /// </summary>
        [DataMember]
        public ulong Index
        {
            get;
            set;
        }

        [DataMember]
        public Contexts Context{get;set;}

        [DataMember]
        public string Title
        {
            get;
            set;
        }

        [DataMember]
        public string Description
        {
            get;
            set;
        }

        [DataMember]
        public int HelpMessageID
        {
            get;
            set;
        }

        [DataMember]
        public MessageTypes MessageType
        {
            get;
            set;
        }

        [DataMember]
        public DateTime Date
        {
            get;
            set;
        }

        [DataMember]
        public bool ForceShow
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults are an empty title and description, context All, and type Information;
        /// HelpMessageID and Index stay 0.
        /// </summary>
        public Message(){
            ID = System.Guid.NewGuid();
            // Local time is used, not UTC, in every constructor.
            Date = System.DateTime.Now;
            Title = "";
            Description = "";
            Context = Message.Contexts.All;
            MessageType = Message.MessageTypes.Information;
            ForceShow = false;
        }

        /// <summary>
        /// The last two parameters are optional; new Message(Contexts.iTunes, MessageTypes.Error,
        /// t, d) gives HelpMessageID 0 and ForceShow false.
        /// </summary>
        public Message( Contexts context, MessageTypes messagetype, string title, string description, int helpMessageID = 0, bool forceShow=false)
        {
            ID = System.Guid.NewGuid();
            Context = context;
            Title = title;
            Description = description;
            Date = System.DateTime.Now;
            HelpMessageID = helpMessageID;
            MessageType = messagetype;
            ForceShow = forceShow;
        }

        /// <summary>
        /// A shorthand for a title-only notice with context All, an empty description and no help
        /// ID.
        /// </summary>
        public Message(MessageTypes messagetype, string title)
        {
            ID = System.Guid.NewGuid();
            Context = Contexts.All;
            Title = title;
            Description = "";
            Date = System.DateTime.Now;
            HelpMessageID = 0;
            MessageType = messagetype;
            ForceShow = false;
        }

        /// <summary>
        /// MemberwiseClone copies every field, so the clone keeps the same ID and Date as the
        /// original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
