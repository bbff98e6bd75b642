/*
 * Models one SQL Server table column that is tied to a class property, and produces the T-SQL text
 * for that column. The constructor records the wanted definition. The Exists setter and the Check*
 * methods then record what the database reports, which sets the five match flags. Valid and
 * ValidityMessage summarise those flags, CreationString gives the column clause for a table
 * creation, and UpdateString turns the flags into ADD, ALTER and constraint statements. The match
 * flags start false, so an existing field whose checks were not run is treated as mismatched in
 * every respect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Data.SqlClient;
using System.Data;

namespace ZalriRex.Data
{
    internal class Field
    {
        #region Member Variables
        /// <summary>
        /// Identity settings are only written into SQL after SetIdentity has set this flag.
        /// </summary>
        private bool m_Identity = false;
        private decimal m_IdentitySeed = 0;
        private decimal m_IdentityIncrement = 1;

        internal PropertyInfo m_PropertyInfo;       // The property on the class that corresponds to this field
        private string m_Name;                      // The name of the field
        private string m_Collate;                   // The collation type
        private SqlDbType m_Type;                   // The data type of the field
        private int m_Length;                       // The size of the field
        private bool m_DoNotShrink;                 // Do not reduce the size of this field even if the attribute says so
        private bool m_Nullable;                    // Is the field nullable
        private string m_Default;                   // Default for the field
        private string m_Description;               // The description 
        private string m_ComputedExpression;        // The "as calculated_field" expression
        private bool m_Persisted;                   // Is the value stored
        private string m_PostUpdate;                // Extra SQL instructions if the field is added or altered

        /// <summary>
        /// Used by UpdateString to name the object that the ALTER COLUMN guard looks up.
        /// </summary>
        private string m_TableName;                 // The name of the table.
        /// <summary>
        /// These five flags hold the comparison results, and Valid needs all of them to be true.
        /// </summary>
        private bool m_Exists;                      // Does the field exist
        private bool m_TypeOk;                      // Is the type correct
        private bool m_LengthOk;                    // Is the length correct
        private bool m_NullableOk;                  // Is the null attribute correct
        private bool m_DefaultOk;                   // Is the default correct
        #endregion Member Variables

        #region Constructor
        internal Field(string tableName, PropertyInfo propertyInfo, string name, SqlDbType type, int length, bool doNotShrink, string description, string collate, bool nullable, string defValue, string computedExpression, bool persisted, string postUpdate)
        {
            m_TableName = tableName;
            m_PropertyInfo = propertyInfo;
            m_Name = name;
            m_Type = type;
            m_Length = length;
            m_DoNotShrink = doNotShrink;
            m_Nullable = nullable;
            m_Default = defValue;
            m_Collate = collate;
            m_Description = description;
            m_ComputedExpression = computedExpression;
            m_Persisted = persisted;
            m_PostUpdate = postUpdate;
        }
        #endregion Constructor

        #region Private Methods
        /// <summary>
        /// Builds the DEFAULT clause. A value starting with "#" is used raw without the "#", so
        /// "#getdate()" gives "DEFAULT (getdate())". Char-type values are quoted, so "abc" gives
        /// "DEFAULT ('abc')". Other values are used as they are, so "0" gives "DEFAULT (0)". A null
        /// default gives an empty string.
        /// </summary>
        private string DefaultString
        {
            get
            {
                if (m_Default == null)
                {
                    return string.Empty;
                }
                else
                {
                    if (m_Default.StartsWith("#"))
                        return string.Format("DEFAULT ({0})", m_Default.Substring(1));
                    else if (m_Type == SqlDbType.Char || m_Type == SqlDbType.VarChar || m_Type == SqlDbType.NChar || m_Type == SqlDbType.NVarChar)
                        return string.Format("DEFAULT ('{0}')", m_Default);
                    else
                        return string.Format("DEFAULT ({0})", m_Default);
                }
            }
        }

        private string CollateString
        {
            get
            {
                if (string.IsNullOrEmpty(m_Collate))
                    return string.Empty;
                else
                    return string.Format("COLLATE {0}", m_Collate);
            }
        }

        private string NullableString
        {
            get
            {
                if (m_Nullable)
                    return "NULL";
                else
                    return "NOT NULL";
            }
        }

        /// <summary>
        /// Uses the SqlDbType enum name as the SQL type name. Sized types get a length suffix,
        /// where -1 means MAX. For example, NVarChar with length 50 gives "NVarChar(50)", and
        /// VarBinary with length -1 gives "VarBinary(MAX)".
        /// </summary>
        private string TypeLengthString
        {
            get
            {
                if (m_Type == SqlDbType.Char || m_Type == SqlDbType.VarChar || m_Type == SqlDbType.NVarChar || m_Type == SqlDbType.NChar ||
                    m_Type == SqlDbType.VarBinary)
                {
                    if (m_Length == -1)
                        return m_Type.ToString() + "(MAX)";
                    else
                        return m_Type.ToString() + "(" + m_Length + ")";
                }
                else
                {
                    return m_Type.ToString();
                }
            }
        }
        #endregion Private Methods

        internal bool IsIdentity
        {
            get
            {
                return m_Identity;
            }
        }

        /// <summary>
        /// A computed expression that is empty but not null still counts as computed.
        /// </summary>
        internal bool IsComputed
        {
            get
            {
                return (m_ComputedExpression != null);
            }
        }

        /// <summary>
        /// Reading gives true only if the field exists and every check matched. Setting writes the
        /// same value to all five flags at once.
        /// </summary>
        internal bool Valid
        {
            get
            {
                return m_Exists && m_TypeOk && m_LengthOk && m_NullableOk && m_DefaultOk;
            }
            set
            {
                m_Exists = value;
                m_TypeOk = value;
                m_LengthOk = value;
                m_NullableOk = value;
                m_DefaultOk = value;
            }
        }

        internal PropertyInfo PropertyInfo
        {
            get
            {
                return m_PropertyInfo;
            }
        }

        /// <summary>
        /// The name of the field
        /// </summary>
        internal string Name
        {
            get
            {
                return m_Name;
            }
        }

        /// <summary>
        /// Whether the field already exists in the database
        /// </summary>
        internal bool Exists
        {
            get
            {
                return m_Exists;
            }
            set
            {
                m_Exists = value;
            }
        }

        /// <summary>
        /// The size of the field
        /// </summary>
        internal int Size
        {
            get
            {
                return m_Length;
            }
        }

        /// <summary>
        /// The type of the field
        /// </summary>
        internal SqlDbType DbType
        {
            get
            {
                return m_Type;
            }
        }

        /// <summary>
        /// A missing field reports only that it does not exist. Otherwise the message lists each
        /// failed check on its own tab-indented line.
        /// </summary>
        internal string ValidityMessage
        {
            get
            {
                if (m_Exists)
                {
                    if (Valid)
                    {
                        return string.Format("Field {0} is up to date", m_Name);
                    }
                    else
                    {
                        StringBuilder valid = new StringBuilder();
                        valid.AppendFormat("Field {0} is invalid because:\n", m_Name);
                        if (!m_TypeOk)
                            valid.AppendLine("\ttype is incorrect");
                        if (!m_LengthOk)
                            valid.AppendLine("\tlength is incorrect");
                        if (!m_NullableOk)
                            valid.AppendLine("\tnullable attribute is incorrect");
                        if (!m_DefaultOk)
                            valid.AppendLine("\tdefault is incorrect");

                        return valid.ToString();
                    }
                }
                else
                {
                    return string.Format("Field {0} does not exist", m_Name);
                }
            }
        }

        /// <summary>
        /// The identity form takes precedence over the computed form. An empty collation leaves a
        /// double space, as in "Id Int  NOT NULL IDENTITY (1, 1)".
        /// </summary>
        internal string CreationString
        {
            get
            {
                if (m_Identity)
                    return string.Format("{0} {1} {2} {3} IDENTITY ({4}, {5})", m_Name, TypeLengthString, CollateString, NullableString,
                        m_IdentitySeed, m_IdentityIncrement);
                else
                {
                    if (m_ComputedExpression == null)
                        return string.Format("{0} {1} {2} {3}", m_Name, TypeLengthString, CollateString, NullableString);
                    else
                        return string.Format("{0} as {1} {2}", m_Name, m_ComputedExpression, m_Persisted ? "PERSISTED" : string.Empty);
                }
            }
        }

        /// <summary>
        /// Returns the statements in the order they must run. The prefix is placed in front of each
        /// ADD, ALTER and DROP clause. Default constraints are named DF_{tablekey}_{name}. The
        /// post-update text is appended last whenever it is set, even if no other statement was
        /// produced.
        /// </summary>
        internal string[] UpdateString(string prefix, string tablekey)
        {
            List<string> results = new List<string>();

            // A missing column is added first. Any default constraint with the generated name is
            // then dropped, and the default is re-added only if one is defined.
            if (!m_Exists)
            {
                // Field doesn't exist at all
                if (m_Identity)
                    results.Add(string.Format("{0} ADD {1} {2} {3} {4} IDENTITY ({5}, {6})",
                        prefix, m_Name, TypeLengthString, CollateString, NullableString, m_IdentitySeed, m_IdentityIncrement));
                else
                {
                    if (m_ComputedExpression == null)
                        results.Add(string.Format("{0} ADD {1} {2} {3} {4}",
                            prefix, m_Name, TypeLengthString, CollateString, NullableString));
                    else
                        results.Add(string.Format("{0} ADD {1} as {2} {3}",
                            prefix, m_Name, m_ComputedExpression, m_Persisted ? "PERSISTED" : string.Empty));
                }

                results.Add(string.Format("IF EXISTS(SELECT name FROM sysobjects WHERE name = 'DF_{2}_{1}' AND type='D') {0} DROP CONSTRAINT DF_{2}_{1}",
                    prefix, m_Name, tablekey));
                if (m_Default != null)
                    results.Add(string.Format("{0} ADD CONSTRAINT DF_{3}_{1} {2} FOR {1}",
                        prefix, m_Name, DefaultString, tablekey));

            }
            else
            {
                // Field exists
                if (m_ComputedExpression == null)
                {
                    // SQL Server refuses ALTER COLUMN while a default constraint is bound to the
                    // column. The default is therefore dropped before the alter and re-added after
                    // it. Timestamp columns are never altered.
                    if (!m_TypeOk || !m_LengthOk || !m_NullableOk)
                    {
                        if (m_Type != System.Data.SqlDbType.Timestamp)
                        {
                            results.Add(string.Format("IF EXISTS(SELECT name FROM sysobjects WHERE name = 'DF_{2}_{1}' AND type='D') {0} DROP CONSTRAINT DF_{2}_{1}",
                                prefix, m_Name, tablekey));
                            // The alter is skipped when any syscomments text for the object named
                            // after the table contains the column name.
                            results.Add(string.Format("IF NOT EXISTS(SELECT name FROM syscomments c JOIN sysobjects o ON c.id = o.id WHERE name='{5}' AND text LIKE '%{1}%') {0} ALTER COLUMN {1} {2} {3} {4}",
                                prefix, m_Name, TypeLengthString, CollateString, NullableString, m_TableName));
                            if (m_Default != null)
                                results.Add(string.Format("{0} ADD CONSTRAINT DF_{3}_{1} {2} FOR {1}",
                                    prefix, m_Name, DefaultString, tablekey));
                        }
                    }

                    // Runs independently of the block above, so a field with both kinds of
                    // mismatch gets both sets of statements.
                    if (!m_DefaultOk)
                    {
                        results.Add(string.Format("IF EXISTS(SELECT name FROM sysobjects WHERE name = 'DF_{2}_{1}' AND type='D') {0} DROP CONSTRAINT DF_{2}_{1}",
                            prefix, m_Name, tablekey));
                        if (m_Default != null)
                            results.Add(string.Format("{0} ADD CONSTRAINT DF_{3}_{1} {2} FOR {1}",
                                prefix, m_Name, DefaultString, tablekey));
                    }
                }
            }

            if (!string.IsNullOrEmpty(m_PostUpdate))
            {
                results.Add(m_PostUpdate);
            }

            return results.ToArray();
        }

        /// <summary>
        /// Must be called before CreationString or UpdateString for the identity clause to appear.
        /// </summary>
        internal void SetIdentity(decimal seed, decimal increment)
        {
            m_Identity = true;
            m_IdentitySeed = seed;
            m_IdentityIncrement = increment;
        }

        /// <summary>
        /// Returns null when there is no description. Otherwise it returns one batch that updates
        /// the MS_Description extended property on the column if it exists, or adds it if not.
        /// Single quotes are doubled, so "it's" is written as 'it''s'.
        /// </summary>
        internal string DescriptionCommand(string tableName)
        {
            if (string.IsNullOrEmpty(m_Description))
                return null;
            else
                return string.Format("if exists( select * from ::fn_listextendedproperty (NULL, 'user', 'dbo', 'table', '{1}', 'column', '{2}') " +
                    "where name='MS_Description') exec sp_updateextendedproperty 'MS_Description', '{0}', 'user', 'dbo', 'table', '{1}', 'column', '{2}' " +
                    "else exec sp_addextendedproperty 'MS_Description', '{0}', 'user', 'dbo', 'table', '{1}', 'column', '{2}'", m_Description.Replace("'", "''"), tableName, m_Name);
        }

        /// <summary>
        /// The database type name is parsed case-insensitively into SqlDbType, and Enum.Parse
        /// throws on an unknown name. A computed field always passes this check.
        /// </summary>
        internal void CheckDataType(string val)
        {
            SqlDbType type = (SqlDbType)Enum.Parse(typeof(SqlDbType), val, true);

            if (type == SqlDbType.NVarChar)
            {
                m_TypeOk = (m_Type == SqlDbType.NVarChar || m_ComputedExpression != null);
            }
            else if (type == SqlDbType.VarChar)
            {
                m_TypeOk = (m_Type == SqlDbType.VarChar || m_ComputedExpression != null);
            }
            else
                m_TypeOk = (m_Type == type || m_ComputedExpression != null);
        }

        /// <summary>
        /// With no wanted default, the check passes only when the database reports none. Otherwise
        /// one outer character is stripped from each end first. For a numeric type, "((0))" becomes
        /// "(0)", then the parentheses are trimmed to "0" and compared. For a char type, "('abc')"
        /// becomes "'abc'", which is compared against the quoted default.
        /// </summary>
        internal void CheckDefault(string val)
        {
            if (m_Default == null)
            {
                m_DefaultOk = string.IsNullOrEmpty(val);
            }
            else
            {
                if (val.Length == 0 && m_Default != null)
                {
                    m_DefaultOk = false;
                }
                else
                {
                    val = val.Substring(1, val.Length - 2);

                    if (m_Default.StartsWith("#"))
                    {
                        m_DefaultOk = m_Default.Substring(1).Equals(val);
                    }
                    else if (m_Type == SqlDbType.Char || m_Type == SqlDbType.VarChar || m_Type == SqlDbType.NChar || m_Type == SqlDbType.NVarChar)
                    {
                        m_DefaultOk = string.Format("'{0}'", m_Default).Equals(val);
                    }
                    else if (m_Type == SqlDbType.DateTime)
                    {
                        m_DefaultOk = m_Default.Equals(val);
                    }
                    else
                    {
                        m_DefaultOk = m_Default.Equals(val.Trim(new char[] { '(', ')' }));
                    }
                }
            }
        }

        /// <summary>
        /// Only "YES" in any letter case counts as nullable, and every other reported value counts
        /// as NOT NULL.
        /// </summary>
        internal void CheckNullable(string val)
        {
            m_NullableOk = ((m_Nullable && val.Equals("YES", StringComparison.OrdinalIgnoreCase)) ||
                (!m_Nullable && !val.Equals("YES", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Lengths at or below -10 skip the comparison and always pass. With DoNotShrink a database
        /// column larger than the wanted length also passes. For example, wanting 50 passes when
        /// the database reports 100, but fails when it reports 30. An empty reported length fails.
        /// </summary>
        internal void CheckLength(string val)
        {
            if (m_Length > -10)
            {
                if (string.IsNullOrEmpty(val))
                {
                    m_LengthOk = false;
                }
                else
                {
                    m_LengthOk = (m_Length == Int32.Parse(val) || (m_DoNotShrink && m_Length < Int32.Parse(val)));
                }
            }
            else
                m_LengthOk = true;
        }
    }
}
