using System;

namespace ZalriRex.Dialer {
    #region ContactDestination class

    /// <summary>
    /// Used to handle the destinations numbers of the contacts
    /// </summary>
    [Serializable]
    public class ContactDestination {

        private MediaType                   m_Media;                    // The media supported by the destination
        private ContactDestinationType      m_Type;                     // The type of destination
        private ContactDestinationRole      m_Role;                     // The role of the destination
        private string                      m_Destination;              // The destination number
        private int                         m_Cost;                     // The cost of the call to the destination (if possible in cents)

        /// <summary>
        /// Converts an object to media type
        /// </summary>
        /// <param name="media">The object to convert</param>
        /// <returns>The media type. Returns the default media type on error</returns>
        public static MediaType GetMedia(object media) {
            // A null argument makes both ToString calls throw, so the result is
            // default(MediaType). Any other value is tried first as an enum name and then as an
            // integer.
            MediaType meaning;

            try {
                meaning = GetMedia(media.ToString());
            } catch {
                try {
                    meaning = GetMedia(int.Parse(media.ToString()));
                } catch {
                    meaning = default(MediaType);
                }
            }

            return meaning;
        }

        /// <summary>
        /// Converts an integer to media type
        /// </summary>
        /// <param name="media">The integer to convert</param>
        /// <returns>The media type</returns>
        public static MediaType GetMedia(int media) {
            // The cast does no range check, so an integer with no named MediaType member is still
            // returned as is.
            return (MediaType)media;
        }

        /// <summary>
        /// Converts a string to media type
        /// </summary>
        /// <param name="media">The string to convert</param>
        /// <returns>The media type</returns>
        public static MediaType GetMedia(string media) {
            // Enum.Parse is called without ignoreCase here, so the name must match the member's
            // casing exactly. An unknown name or a null string throws instead of returning a
            // default.
            return (MediaType)Enum.Parse(typeof(MediaType), media);
        }

        /// <summary>
        /// Changes the destination type
        /// </summary>
        /// <param name="type">The type to set</param>
        public void SetType(int type) {
            // The cast stores any integer, even one that is not a defined ContactDestinationType
            // member.
            m_Type = (ContactDestinationType)type;
        }

        /// <summary>
        /// Changes the destination media
        /// </summary>
        /// <param name="media">The media to set</param>
        public void SetMedia(int media) {
            m_Media = (MediaType)media;
        }

        /// <summary>
        /// Changes the destination role
        /// </summary>
        /// <param name="role">The role to set</param>
        public void SetRole(int role) {
            m_Role = (ContactDestinationRole)role;
        }

        /// <summary>
        /// Changes the destination type
        /// </summary>
        /// <param name="type">The type to set</param>
        public void SetType(string type) {
            // This is case-sensitive, and it throws on an unknown name or null. m_Type is only
            // assigned when parsing succeeds.
            m_Type = (ContactDestinationType)Enum.Parse(typeof(ContactDestinationType), type);
        }

        /// <summary>
        /// Changes the destination media
        /// </summary>
        /// <param name="media">The media to set</param>
        public void SetMedia(string media) {
            m_Media = (MediaType)Enum.Parse(typeof(MediaType), media);
        }

        /// <summary>
        /// Changes the destination role
        /// </summary>
        /// <param name="role">The role to set</param>
        public void SetRole(string role) {
            m_Role = (ContactDestinationRole)Enum.Parse(typeof(ContactDestinationRole), role);
        }

        /// <summary>
        /// Changes the destination type
        /// </summary>
        /// <param name="type">The type to set</param>
        public void SetType(object type) {
            // If both the name parse and the integer parse fail, including on null, the exception
            // is swallowed and the current type is kept.
            try {
                SetType(type.ToString());
            } catch {
                try {
                    SetType(int.Parse(type.ToString()));
                } catch {
                }
            }
        }

        /// <summary>
        /// Changes the destination media
        /// </summary>
        /// <param name="media">The media to set</param>
        public void SetMedia(object media) {
            // If both conversions fail, the current media is left untouched and no error reaches
            // the caller.
            try {
                SetMedia(media.ToString());
            } catch {
                try {
                    SetMedia(int.Parse(media.ToString()));
                } catch {
                }
            }
        }

        /// <summary>
        /// Changes the destination role
        /// </summary>
        /// <param name="role">The role to set</param>
        public void SetRole(object role) {
            // If both conversions fail, the current role is left untouched and no error reaches
            // the caller.
            try {
                SetRole(role.ToString());
            } catch {
                try {
                    SetRole(int.Parse(role.ToString()));
                } catch {
                }
            }
        }

        /// <summary>
        /// Sets the cost of the contact destination. If this function fails,
        /// the cost remains unchanged
        /// </summary>
        /// <param name="cost">The cost to set</param>
        public void SetCost(object cost) {
            try {
                // int.Parse accepts only whole numbers, so a value such as "1.5" or a null
                // argument leaves the previous cost in place.
                m_Cost = int.Parse(cost.ToString());
            } catch {
            }
        }

        /// <summary>
        /// The media support by the destination (e.g. phone, fa)
        /// </summary>
        public MediaType Media {
            get {
                return m_Media;
            }
            set {
                m_Media = value;
            }
        }

        /// <summary>
        /// The type of destination (e.g. Mobile, Fixe, Unknown)
        /// </summary>
        public ContactDestinationType Type {
            get {
                return m_Type;
            }
            set {
                m_Type = value;
            }
        }

        /// <summary>
        /// The role of the destination (e.g. Private, Professional, Unknown)
        /// </summary>
        public ContactDestinationRole Role {
            get {
                return m_Role;
            }
            set {
                m_Role = value;
            }
        }

        /// <summary>
        /// The value of the destination (virtual phone number without dot = '.', space = ' ', -,
        /// for example: 5000 for a call to the skill 5000 or +32 0123 456 789 for the number
        /// +32123456789).
        /// </summary>
        public string Destination {
            get {
                return m_Destination;
            }
            set {
                m_Destination = value;
            }
        }

        /// <summary>
        /// The cost of the call to the destination (if possible in cent)
        /// </summary>
        public int Cost {
            get {
                return m_Cost;
            }
            set {
                m_Cost = value;
            }
        }
    }
    #endregion
}
