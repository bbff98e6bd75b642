/*
 * Turns the public properties of a derived class into string arrays of names and values for a
 * dispatcher, using reflection. Properties carrying DispatcherSerializableField are found once per
 * instance and cached in metadata-token order. Every array method walks that same cached list, so
 * a position in a name array matches the same position in the value array built with the same
 * filter. The attribute's PeakValue flag splits properties between ToDispatcherValueArray and
 * ToDispatcherPeakValueArray. The key and name prefix come from a DispatcherSerializable attribute
 * on the class and are read lazily. Update and LastPublished are plain state that derived setters
 * and callers read and write.
 */
using ZalriRex.Supervision;
using Microsoft.JScript;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZalriRex.Statistics
{
    [Serializable]
    public abstract class SupervisionBaseClass
    {

        /// <summary>
        /// Joins the prefix, which already ends in a dot when one exists, and the property name
        /// with nothing between them.
        /// </summary>
        private string _DisptacherKeyFormat = "{0}{1}";
        /// <summary>
        /// Empty means not looked up yet. If the class has no attribute, or the attribute gives an
        /// empty key, the lookup repeats on every access.
        /// </summary>
        private string _DisptacherKey = string.Empty;
        private string _DispatcherPropertyNamePrefix = string.Empty;


        /// <summary>
        /// Starts true, so a new instance counts as changed before any setter has run; nothing in
        /// this class sets it back to false.
        /// </summary>
        private bool _Update = true;
        public virtual string DispatcherKey
        {

            get
                {
                // Inherited attributes are searched too. If more than one is found, the last one
                // read wins; with none, the key stays empty.
                if (_DisptacherKey == string.Empty)
                    {

                    foreach (DispatcherSerializableAttribute dk in GetType().GetCustomAttributes(typeof(DispatcherSerializableAttribute), true))

                        {

                        if (dk != null)

                        {

                            _DisptacherKey = dk.KeyName;

                        }

                    }
                    }
                return _DisptacherKey;

            }

        }
        /// <summary>
        /// Uses the same lazy lookup as DispatcherKey, here for the prefix placed in front of
        /// property names.
        /// </summary>
        internal virtual string DispatcherPrefix
        {
          get {
                    if (_DispatcherPropertyNamePrefix == string.Empty)

                    {

                        foreach (DispatcherSerializableAttribute dk in GetType().GetCustomAttributes(typeof(DispatcherSerializableAttribute), true))

                        {

                            if (dk != null)

                            {

                                _DispatcherPropertyNamePrefix = dk.Prefix;

                            }

                            else

                            {

                            }

                        }
                    }

       
                    return _DispatcherPropertyNamePrefix;

                }

        }

        public bool Update
        {

            get { return _Update; }

            set { _Update = value; }

        }

        /// <summary>
        /// Stored as given; nothing in this class reads it.
        /// </summary>
        private string m_LastPublished = string.Empty;
        public string LastPublished
            {
            get { return m_LastPublished; }
            set { m_LastPublished = value; }
            }


        /// <summary>
        /// One list per instance, built on first use by PropertyInfoList.
        /// </summary>
        private List<Tuple<PropertyInfo, DispatcherSerializableFieldAttribute>> m_PropertyInfoList = null;


        private List<Tuple<PropertyInfo, DispatcherSerializableFieldAttribute>> PropertyInfoList
        {
            get
                {
                // The check runs once outside the lock for speed and again inside it, so two
                // threads arriving together build the list only once. The list is assigned only
                // when complete, so no caller sees it half-filled.
                if (m_PropertyInfoList == null)
                    {
                    lock (this)
                        {
                        if (m_PropertyInfoList == null)
                            {
                            List<Tuple<PropertyInfo, DispatcherSerializableFieldAttribute>> list = new List<Tuple<PropertyInfo, DispatcherSerializableFieldAttribute>>();

                            // Sorting by MetadataToken gives the same order on every build, which
                            // the name and value arrays rely on to line up.
                            foreach (PropertyInfo dk in GetType().GetProperties().OrderBy(property => property.MetadataToken))
                                {
                                var Entities = dk.GetCustomAttributes(typeof(DispatcherSerializableFieldAttribute), true);
                                foreach (DispatcherSerializableFieldAttribute attribute in Entities)
                                    {
                                    list.Add(new Tuple<PropertyInfo, DispatcherSerializableFieldAttribute>(dk, attribute));
                                    // Only the first matching attribute on a property is kept, so
                                    // each property appears at most once.
                                    break;
                                    }
                                }
                            m_PropertyInfoList = list;
                            }
                        }
                    }
                return m_PropertyInfoList;
                }
        }


        /// <summary>
        /// Builds values for the properties not flagged PeakValue. The nested switches below test
        /// types in order, and the first type that matches decides the format.
        /// </summary>
        public virtual string[] ToDispatcherValueArray()
            {
            string[] dk = new string[0];
            List<Tuple<PropertyInfo, DispatcherSerializableFieldAttribute>> info = PropertyInfoList;
            foreach (Tuple<PropertyInfo, DispatcherSerializableFieldAttribute> item in info)
                {
                // Peak properties are left to ToDispatcherPeakValueArray, so the two value arrays
                // split the list without overlap.
                if (!item.Item2.PeakValue)
                    {
                    string Result;
                    switch (item.Item1.PropertyType == typeof(ZalriRex.Data.OutboundMode))
                        {
                        case true:
                            // The mode is published as its ToString text.
                            Result = item.Item1.GetValue(this, new object[] { }).ToString();
                            break;
                        default:
                            switch (item.Item1.PropertyType == typeof(string))
                                {
                                case true:
                                    // A null string becomes empty before escaping, so its position
                                    // in the array is still filled.
                                    if (item.Item1.GetValue(this, new object[] { }) == null)
                                        {
                                        Result = string.Empty;
                                        }
                                    else
                                        {
                                        Result = (string)item.Item1.GetValue(this, new object[] { });
                                        }
                                    try
                                        {
                                        // JScript escape percent-encodes characters outside its
                                        // safe set, so "a b" becomes "a%20b"; if it throws, the
                                        // unescaped text is kept.
                                        Result = GlobalObject.escape(Result);
                                        }
                                    catch
                                        {
                                        }
                                    break;
                                default:
                                    switch ((item.Item1.PropertyType == typeof(int)) || (item.Item1.PropertyType == typeof(short)) || (item.Item1.PropertyType == typeof(Int32)) || (item.Item1.PropertyType == typeof(long)))
                                        {
                                        case true:
                                            // Integer types, including short and long, use their
                                            // plain ToString text.
                                            Result = item.Item1.GetValue(this, new object[] { }).ToString();
                                            break;
                                        default:
                                            switch (item.Item1.PropertyType == typeof(TimeSpan))
                                                {
                                                case true:
                                                    TimeSpan Entity = (TimeSpan)item.Item1.GetValue(this, new object[] { });
                                                    // Durations are sent as total milliseconds, so two
                                                    // minutes become "120000".
                                                    Result = Entity.TotalMilliseconds.ToString();
                                                    break;
                                                default:
                                                    switch ((item.Item1.PropertyType == typeof(bool)) || (item.Item1.PropertyType == typeof(bool)))
                                                        {
                                                        case true:
                                                            // Booleans print as True or False.
                                                            Result = item.Item1.GetValue(this, new object[] { }).ToString();
                                                            break;
                                                        default:
                                                            switch (item.Item1.PropertyType == typeof(List<string>))
                                                                {
                                                                case true:
                                                                    // A copy of the list is escaped, so the property's
                                                                    // own list is left unchanged and each call sends
                                                                    // the same text; a null list would throw.
                                                                    List<string> list = new List<string>((List<string>)item.Item1.GetValue(this, new object[] { }));
                                                                    // Each item is escaped on its own; an item whose
                                                                    // escape throws stays as it was, and the others are
                                                                    // still encoded.
                                                                    for (int j = 0; j < list.Count; j++)
                                                                        {
                                                                        try
                                                                            {
                                                                            list[j] = GlobalObject.escape(list[j]);
                                                                            }
                                                                        catch
                                                                            {
                                                                            }
                                                                        }
                                                                    // Items are joined with ³. Escape percent-encodes
                                                                    // that character, so an item that was escaped cannot
                                                                    // contain it unencoded.
                                                                    Result = string.Join("³", list.ToArray());
                                                                    break;
                                                                default:
                                                                    switch (item.Item1.PropertyType == typeof(double))
                                                                        {
                                                                        case true:
                                                                            double Value = (double)item.Item1.GetValue(this, new object[] { });
                                                                            // Invariant culture keeps the dot as the decimal
                                                                            // separator, so 1.5 is "1.5" in any locale; the
                                                                            // float branch below does the same.
                                                                            Result = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                                                            break;
                                                                        default:


                                                                            switch (item.Item1.PropertyType == typeof(float))
                                                                                {
                                                                                case true:
                                                                                    Result = ((float)item.Item1.GetValue(this, new object[] { })).ToString(System.Globalization.CultureInfo.InvariantCulture);
                                                                                    break;
                                                                                default:
                                                                                    // A null value of any remaining type gives an empty
                                                                                    // string, so ToString is never called on it.
                                                                                    switch (item.Item1.GetValue(this, new object[] { }) == null)
                                                                                        {
                                                                                        case true:
                                                                                            Result = string.Empty;
                                                                                            break;
                                                                                        default:
                                                                                            switch (item.Item1.PropertyType == typeof(DateTime))
                                                                                                {
                                                                                                case true:
                                                                                                    var dt = (DateTime)item.Item1.GetValue(this, new object[] { });
                                                                                                    // Ticks are 100 ns each, so dividing by 10000000
                                                                                                    // gives whole seconds since DateTime.MinValue and
                                                                                                    // drops any fraction.
                                                                                                    Result = (dt.Ticks / 10000000).ToString();
                                                                                                    break;
                                                                                                default:
                                                                                                    // Any other type falls back to ToString with the
                                                                                                    // current culture.
                                                                                                    Result = item.Item1.GetValue(this, new object[] { }).ToString();
                                                                                                    break;
                                                                                                }
                                                                                            break;
                                                                                        }
                                                                                    break;
                                                                                }
                                                                            break;
                                                                        }
                                                                    break;
                                                                }
                                                            break;
                                                        }
                                                    break;
                                                }
                                            break;
                                        }
                                    break;
                                }
                            break;
                        }
                    dk = Common.Tools.ArrayTools.AddArrayToArray(dk, new string[1] { Result });
                    }
                }
            return dk;
            }


        /// <summary>
        /// Walks the same list for PeakValue-flagged properties, but with fewer branches. Strings
        /// are not escaped, and double, float, bool, DateTime and lists fall through to plain
        /// ToString, so a double here uses the current culture's format.
        /// </summary>
        public virtual string[] ToDispatcherPeakValueArray()
            {
            string[] dk = new string[0];
            List<Tuple<PropertyInfo, DispatcherSerializableFieldAttribute>> info = PropertyInfoList;
            foreach (Tuple<PropertyInfo, DispatcherSerializableFieldAttribute> item in info)
                {
                if (item.Item2.PeakValue)
                    {
                    string Result;
                    switch (item.Item1.PropertyType == typeof(ZalriRex.Data.OutboundMode))
                        {
                        case true:
                            Result = item.Item1.GetValue(this, new object[] { }).ToString();
                            break;
                        default:
                            switch (item.Item1.PropertyType == typeof(string))
                                {
                                case true:
                                    if (item.Item1.GetValue(this, new object[] { }) == null)
                                        {
                                        Result = string.Empty;
                                        }
                                    else
                                        {
                                        Result = (string)item.Item1.GetValue(this, new object[] { });
                                        }
                                    break;
                                default:
                                    switch ((item.Item1.PropertyType == typeof(int)) || (item.Item1.PropertyType == typeof(short)) || (item.Item1.PropertyType == typeof(Int32)) || (item.Item1.PropertyType == typeof(long)))
                                        {
                                        case true:
                                            Result = item.Item1.GetValue(this, new object[] { }).ToString();
                                            break;
                                        default:
                                            switch (item.Item1.PropertyType == typeof(TimeSpan))
                                                {
                                                case true:
                                                    TimeSpan Entity = (TimeSpan)item.Item1.GetValue(this, new object[] { });
                                                    // As in the value array, durations are sent as total
                                                    // milliseconds.
                                                    Result = Entity.TotalMilliseconds.ToString();
                                                    break;
                                                default:
                                                    switch (item.Item1.GetValue(this, new object[] { }) == null)
                                                        {
                                                        case true:
                                                            Result = string.Empty;
                                                            break;
                                                        default:
                                                            Result = item.Item1.GetValue(this, new object[] { }).ToString();
                                                            break;
                                                        }
                                                    break;
                                                }
                                            break;
                                        }
                                    break;
                                }
                            break;
                        }
                    dk = Common.Tools.ArrayTools.AddArrayToArray(dk, new string[1] { Result });
                    }
                }
            return dk;
            }


        /// <summary>
        /// Returns every flagged property name, whether or not it is a peak.
        /// </summary>
        public virtual string[] ToDispatcherPropertyNameArray()
            {
            return ToDispatcherPropertyNameArray(0);
            }
            
        /// <summary>
        /// returnItem 0 lists all names and 1 only PeakValue names, matching
        /// ToDispatcherPeakValueArray. Any other number lists only non-peak names, matching
        /// ToDispatcherValueArray.
        /// </summary>
        public virtual string[] ToDispatcherPropertyNameArray(int returnItem)
            {
            string[] dk = new string[0];

            // The prefix is read once per call and reused for every name.
            string Prefix = DispatcherPrefix;
            // The dot is added only when a prefix exists, so "pro" with Id gives "pro.Id", while an
            // empty prefix gives "Id".
            if (Prefix != string.Empty)
                {
                Prefix = Prefix + ".";
                }

            List<Tuple<PropertyInfo, DispatcherSerializableFieldAttribute>> info = PropertyInfoList;
            foreach (Tuple<PropertyInfo, DispatcherSerializableFieldAttribute> item in info)
                {
                //add the item

                switch (returnItem)
                    {
                    case 0:
                        // This case includes every property, whatever its PeakValue flag.
                        string NEntry = string.Format(_DisptacherKeyFormat, Prefix, item.Item1.Name);
                        dk = Common.Tools.ArrayTools.AddArrayToArray(dk, new string[1] { NEntry });
                        break;
                    case 1:
                        if (item.Item2.PeakValue)
                            {
                            string PNEntry = string.Format(_DisptacherKeyFormat, Prefix, item.Item1.Name);
                            dk = Common.Tools.ArrayTools.AddArrayToArray(dk, new string[1] { PNEntry });
                            }
                        break;
                    default:
                        if (!item.Item2.PeakValue)
                            {
                            string PNEntry = string.Format(_DisptacherKeyFormat, Prefix, item.Item1.Name);
                            dk = Common.Tools.ArrayTools.AddArrayToArray(dk, new string[1] { PNEntry });
                            }
                        break;
                    }
                }
            return dk;
            }


        }
    }
