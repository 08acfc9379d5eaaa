/*
 * Serializable pair of an invocation string and its SuggestionType; the parameterless constructor
 * leaves both at their defaults.
 */
using System;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    [Serializable]
    [DataContract]
    public class Suggestion
    {
        public Suggestion() { }

        public Suggestion(string invocation, SuggestionType suggestionType)
        {
            Invocation = invocation;
            Type = suggestionType;
        }

        [DataMember]
        public string Invocation { get; set; }
        [DataMember]
        public SuggestionType Type { get; set; }

    }
    
}
