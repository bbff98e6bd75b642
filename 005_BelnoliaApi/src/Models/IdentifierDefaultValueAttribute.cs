using Belnolia.Api.Admin.Models;
using System;
using System.ComponentModel;
using System.Reflection; 
using System.Runtime.Serialization;

namespace Belnolia.Api.Models
{

    public class IdentifierDefaultValueAttribute : DefaultValueAttribute 
    { 
		/// <summary>
		/// The string id goes to the base as the initial Value, and SetValue then replaces it with
		/// an Identifier wrapping the same id.
		/// </summary>
		public IdentifierDefaultValueAttribute(string id) : 
			base(id)
		{
			// set our protected value to Id- 
			// reflection finds this when instantiating
			SetValue(new Identifier() { Id = id }); 
		}
    }

    public class HelperDefaultValueAttribute : DefaultValueAttribute 
    { 
        /// <summary>
        /// Builds a sample instance of type whose properties are filled from their own default value
        /// attributes, and exposes it as this attribute's Value.
        /// </summary>
        public HelperDefaultValueAttribute(Type type) :
            base(null)
        {
            // This instance is never read; type must have a public parameterless constructor or
            // both calls throw.
            Activator.CreateInstance(type);

            var sample = Activator.CreateInstance(type);

            foreach(PropertyInfo p in sample.GetType().GetProperties())
            {
                object propVal = null;

                object[] atts = p.GetCustomAttributes(true);

                bool emitsDefaultValue = false;

                foreach (object a in atts)
                {

                    // For Identifier properties the default may be either an Identifier (from
                    // IdentifierDefaultValueAttribute) or a plain string id, so both forms are
                    // accepted.
                    if ((a) is DefaultValueAttribute)
                    {
                        if (p.PropertyType == typeof(Identifier)
                            || p.PropertyType == typeof(Identifier?))
                        {
                            Identifier? val = (a as DefaultValueAttribute).Value as Identifier?;

                            if (val != null)
                            {
                                propVal = val;
                            }
                            else
                            {
                                string valStr = (a as DefaultValueAttribute).Value as string;
                                if (valStr != null)
                                    propVal = (new Identifier() { Id = valStr });
                            }
                        }
                        else           
                            propVal = (a as DefaultValueAttribute).Value;
                    }else
                    if ((a) is DataMemberAttribute)
                    {
                        // A property is filled only when its DataMember emits default values;
                        // other members keep the value the constructor left.
                        if ((a as DataMemberAttribute).EmitDefaultValue) 
                            emitsDefaultValue = true;
                    }

                }

                // A null default never overwrites the constructed value.
                if (emitsDefaultValue  && propVal!=null)
                {
                    p.SetValue(sample, propVal, null);
                }

            }

            SetValue(sample);
        }

    }

}
