/*
 * Dictionary key pairing a notification event with a user, mapped by UserProcessedFilesDict to a
 * list of strings.
 */
using System;
using System.Collections.Generic;

namespace HttpCommander
{
    public struct EventUserPair : IEquatable<EventUserPair>
    {
        private int hash;
        public EmailNotifEventsEnum Event;
        public IUserIdentity User;

        /// <summary>
        /// XORs the event's numeric value with a case-insensitive hash of the user name; a null
        /// user or name leaves only the event value.
        /// </summary>
        private int FillHash() 
        {
            int prHash = (Int32)Event;
            if (this.User != null && this.User.Name != null) 
            {
                int userHash = StringComparer.OrdinalIgnoreCase.GetHashCode(this.User.Name);
                prHash ^= userHash;
            }
            return prHash;
        }

        public EventUserPair(EmailNotifEventsEnum evnt, IUserIdentity usr) 
        {
            this.Event = evnt;
            this.User = usr;
            // A struct field must be assigned before an instance method such as FillHash can be
            // called.
            this.hash = 0;
            this.hash = FillHash();
        }

        /// <summary>
        /// Computed once in the constructor, so it reflects the Event and User given there.
        /// </summary>
        public override int GetHashCode()
        {
            return hash;
        }

        public bool Equals(EventUserPair other) 
        {

            // Dictionary lookups reach this through IEquatable, comparing users with the user
            // object's own Equals.
            return this.Event == other.Event && this.User.Equals(other.User);

        }
    }

    public sealed class UserProcessedFilesDict : Dictionary<EventUserPair, List<String>>
    {
        
    }    
}
