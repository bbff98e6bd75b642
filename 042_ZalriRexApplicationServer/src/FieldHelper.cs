/*
 * Describes one named field of a given Type as a read-only record. It is built in one of two
 * shapes: a direct field, tied to an index, a PropertyInfo, a conversion attribute and a sign
 * flag, or a derived field, made from an array of other FieldHelper instances plus a
 * ComputeDelegate. All state is set in a constructor and only read back through getters.
 */
using System;
using System.Reflection;
namespace ZalriRex.ApplicationServer
{
    public class FieldHelper
    {
        private string m_Path;
        private Type m_Type;

        private int m_Index;
        private PropertyInfo m_PropertyInfo;
        private Belnolia.Api.Supervision.Models.ConversionHelperAttribute m_ConversionHelperAttribute;
        private ComputeDelegate m_ComputeDelegate;
        /// <summary>
        /// Assigned only by the related-fields constructor, so it stays null for direct fields.
        /// </summary>
        private FieldHelper[] m_Fields = null;
        private bool m_Positive;

        /// <summary>
        /// Passes true for positive, so IsPositive is true unless the six-argument overload is
        /// given false.
        /// </summary>
        public FieldHelper(string path, Type type, int index, PropertyInfo pinfo, Belnolia.Api.Supervision.Models.ConversionHelperAttribute conversionAttribute) : this(path,type,index,pinfo,conversionAttribute,true)
        {
            
        }

        public FieldHelper(string path, Type type, int index, PropertyInfo pinfo, Belnolia.Api.Supervision.Models.ConversionHelperAttribute conversionAttribute, bool positive)
        {
            m_Path = path;
            m_Type = type;

            m_Index = index;
            m_PropertyInfo = pinfo;
            m_ConversionHelperAttribute = conversionAttribute;
            m_Positive = positive;
        }

        /// <summary>
        /// Leaves index at 0, PropertyInfo and the conversion attribute null, and the positive flag
        /// false (the bool default), so IsPositive reports false for every derived field.
        /// </summary>
        public FieldHelper(string path, Type type, FieldHelper[] related, ComputeDelegate compute)
        {
            m_Path = path;
            m_Type = type;
            
            m_Fields = related;
            m_ComputeDelegate = compute;
        }

        public string Path
        {
            get
            {
                return m_Path;
            }
        }
    
        public Type Type
        {
            get
            {
                return m_Type;
            }
        }

        public int Index
        {
            get
            {
                return m_Index;
            }
        }

        public PropertyInfo PropertyInfo
        {
            get
            {
                return m_PropertyInfo;
            }
        }

        public Belnolia.Api.Supervision.Models.ConversionHelperAttribute ConversionHelperAttribute
        {
            get
            {
                return m_ConversionHelperAttribute;
            }
        }

        /// <summary>
        /// Returns the stored array reference itself, so element changes made through it affect
        /// this helper.
        /// </summary>
        public FieldHelper[] Fields
        {
            get
            {
                return m_Fields;
            }
        }

        public ComputeDelegate ComputeDelegate
        {
            get
            {
                return m_ComputeDelegate;
            }
        }
        
        public bool IsPositive
        {
            get
            {
                return m_Positive;
            }
        }
    }
}
