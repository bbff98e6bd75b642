/* CR Refs */
using ZalriRex.NCS.Debugging;
using ZalriRex.Dispatcher;

/* .NET Refs */
using System;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;

namespace ZalriRex.Supervision
{
    //Dispatcher Publisher Argument used by DispatcherPublisher class
    public class DispatcherPublisherArg
    {

        //Class Variables
        #region Dispatcher Publisher Argument Members
        private string identifier = null;	// The identifier of the dispatcher item
        private ZalriRex.Dispatcher.DispatcherItemTypes dispatcherItemType;		// Dispatcher item type: (person, state, etc.)
        private string[] keys = null;	// The key set into the item
        private object[] values = null;	// The value set by the key
        private DisptacherAction action;				// Action to be performed on this item
        /// <summary>
        /// Defaults to ArrayValue, so the parameterless and three-argument constructors also report
        /// ArrayValue even though they leave keys and values null.
        /// </summary>
        private DispatcherType type = DispatcherType.ArrayValue;
        /// <summary>
        /// Zero, the default, means no pause between keys.
        /// </summary>
        private int itemDelay = 0;       // Delay between each key before processing the next one (rarely needed).
        private bool checkResult = true; // Indicates that the module should check the result respond from the dispatcher and print an error, or not check it.
        #endregion

        /// <summary>
        /// Leaves identifier, keys and values null and action at its enum default.
        /// </summary>
        public DispatcherPublisherArg( )
        {
        }

        //Constructor
		/// <summary>
		/// Structure (name - Dispatcher Publisher Arguments) which holds 
		/// dispatcher publishing information.
		/// </summary>
        public DispatcherPublisherArg( 
            string identifier, 
            ZalriRex.Dispatcher.DispatcherItemTypes dispatcherItemType,
            DisptacherAction action )
        {
            this.identifier = identifier;
            this.dispatcherItemType = dispatcherItemType;	
            this.action = action;
        }

        //Constructor for keys
		/// <summary>
		/// Structure (name - dispatcher Publisher Arguments) to publish for an
		/// array dispatcher item.
		/// </summary>
        public DispatcherPublisherArg( 
            string identifier, 
            ZalriRex.Dispatcher.DispatcherItemTypes dispatcherItemType,
            DisptacherAction action,
            string[] keys,
            object[] values)
        {
            this.identifier = identifier;
            this.dispatcherItemType = dispatcherItemType;	
            this.action = action;
            // The caller's arrays are stored by reference, not copied, so later changes to them
            // show up in this argument.
            this.keys = keys;
            this.values = values;
            this.Type = DispatcherType.ArrayValue;
        }

        //Constructor for key
		/// <summary>
		/// Structure (name - dispatcher Publisher Arguments) to publish for a
		/// single dispatcher item.
		/// </summary>
        public DispatcherPublisherArg( 
            string identifier, 
            ZalriRex.Dispatcher.DispatcherItemTypes dispatcherItemType,
            DisptacherAction action,
            string key,
            object value)
        {
            this.identifier = identifier;
            this.dispatcherItemType = dispatcherItemType;	
            this.action = action;
            // A single key and value are wrapped in one-element arrays, so Keys and Values are
            // always arrays. Only Type tells a single publish from an array of one.
            this.keys = new string[]{key};
            this.values = new object[]{value};
            this.Type = DispatcherType.SingleValue;
        }

		/// <summary>
		/// The identifier of the dispatcher item.
		/// </summary>
        public string Identifier
        {
            set { identifier = value; }
            get { return identifier; }
        }

        /// <summary>
        /// Dispatcher item type: (person, state, etc.).
        /// </summary>
        public ZalriRex.Dispatcher.DispatcherItemTypes DispatcherItemTypes
        {
            set { dispatcherItemType = value; }
            get { return dispatcherItemType; }
        }

        /// <summary>
        /// The keys set into the item.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Legacy code")]
        public string[] Keys
        {
            set { keys = value; }
            get { return keys; }
        }

        /// <summary>
        /// The value set by the key.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Legacy code")]
        public object[] Values
        {
            set { values = value; }
            get { return values; }
        }

        /// <summary>
        /// Action to be performed on the dispatcher item.
        /// </summary>
        public DisptacherAction Action
        {
            set { action = value; }
            get { return action; }
        }

        /// <summary>
        /// A delay to apply between each key before processing the next one (rarely needed).
        /// </summary>
        public int ItemDelay
        {
            set { itemDelay = value; }
            get { return itemDelay; }
        }

		/// <summary>
		/// Indicates either ArrayValue or SingleValue publishing.
		/// </summary>
        public DispatcherType Type
        {
            // Setting Type does not check the number of keys, so SingleValue with several keys is
            // allowed.
            set { type = value; }
            get { return type; }
        }

        /// <summary>
        /// Ask the module to check the respond from the server.
        /// </summary>
        public bool CheckResult
        {
            set { checkResult = value; }
            get { return checkResult; }
        }


        public override string ToString()
        {
            // Remove, or a null key or value array, gives the short form without counts. Keys can
            // be null after the three-argument or parameterless constructor.
            if (action == DisptacherAction.Remove || keys == null || values == null)
            {
                return string.Format("Identifier: '{0}', DispatcherItemType: '{1}', Action '{2}'", identifier, dispatcherItemType.ToString(), action.ToString());
            }

            string key = "";
            foreach (string str in keys)
            {
                // Each key is followed by ", ", including the last. For example, keys {"a", "b"}
                // give "a, b, ", and an empty array gives "".
                key = key + str + ", ";
            }

            // Key and value counts are shown separately because their arrays are set
            // independently, and nothing here makes their lengths match.
            return string.Format("Identifier: '{0}', DispatcherItemType: '{1}', KeyCount: '{2}', ValueCount: '{3}', Action '{4}', Key: '{5}'", new object[] { identifier, dispatcherItemType.ToString(), keys.Length.ToString(), values.Length.ToString(), action.ToString(), key });
        }
    }
}
