/*
 * Attribute for properties with one flag, Value, which is true unless set otherwise, as
 * ListContacts and ListLinks set it for getters returning markup.
 */
using System;

namespace ZalriRex
{


    [AttributeUsage(AttributeTargets.Property)]
    public class NeedHtmlEncode:Attribute
    {
        private bool    m_Value;    
        /// <summary>
        /// Constructor
        /// </summary>
        public  NeedHtmlEncode()
        {
            m_Value=true;
        }
        public bool Value
        {
            get{return m_Value;}
            set{m_Value=value;}
        }

    }
}
