/*
 * Describes one SQL Server table and produces the SQL text that creates or alters it, along with
 * its indexes, primary key, descriptions and grants. Callers fill it with AddField, AddIndex,
 * AddPrimaryKey, SetIdentity and AddSecurity. They then compare it with the live database by
 * calling CheckField for a column, followed by the Check* calls, which act on the field CheckField
 * selected. Valid, ValidityMessage and UpdateCommands read the flags left by that comparison.
 * Separately, the Prepare* methods use reflection on an object's properties to build parameterised
 * INSERT, DELETE, UPDATE and SELECT TOP commands, and Retrieve maps a reader row back into a new
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Xml;
using System.Data;
using System.Reflection;

namespace ZalriRex.Data
{
    /// <summary>
    /// Holds the fields, indexes, primary key and grants of one table, plus the existence and
    /// version flags that the comparison with the database sets.
    /// </summary>
    internal class Table
    {
        string m_Version = null;
        /// <summary>
        /// Random 32-hex-digit GUID text, written as the 'key' extended property when the table is
        /// created and passed to every field, primary key and ALTER builder.
        /// </summary>
        string m_Key = Guid.NewGuid().ToString("N");
        string m_Name = null;
        /// <summary>
        /// Fields in the order they were added; this order is the column order of CREATE TABLE,
        /// INSERT and every WHERE list.
        /// </summary>
        internal Field[] m_Fields = new Field[0];
        internal PrimaryKey m_PrimaryKey = null;
        bool m_Exists = false;
        Index[] m_Index = new Index[0];
        /// <summary>
        /// Index into m_Fields of the column last matched by CheckField, or -1 when the last name
        /// matched nothing.
        /// </summary>
        int m_CurrentField = -1;
        /// <summary>
        /// Set by the Version setter; it makes Valid false and adds a version update to
        /// UpdateCommands.
        /// </summary>
        bool m_VersionChanged = false;
        string m_Description = null;

        /// <summary>
        /// Pairs of (role, permission), kept in the order added; duplicates are not merged.
        /// </summary>
        List<Tuple<string, string>> m_security = new List<Tuple<string, string>>();

        /// <summary>
        /// Starts with a primary key built from the table name alone; AddPrimaryKey replaces it
        /// with one that has columns.
        /// </summary>
        internal Table(string name, string description, string version)
        {
            m_PrimaryKey = new PrimaryKey(name);
            m_Name = name;
            m_Description = description;
            m_Version = version;
        }

        internal string Name
        {
            get
            {
                return m_Name;
            }
        }

        internal string Key
        {
            get
            {
                return m_Key;
            }
            set
            {
                m_Key = value;
            }
        }

        internal string Version
        {
            get
            {
                return m_Version;
            }
            set
            {
                // Compares the incoming version with the stored one and records only whether they
                // differ. For example, stored "2" and incoming "3" sets the flag; a later "2"
                // clears it again. A null value throws, since Equals is called on it.
                m_VersionChanged = !(value.Equals(m_Version));
            }
        }

        /// <summary>
        /// Valid holds only when the table exists, its version is unchanged and every field reports
        /// valid. The setter marks existence and pushes the same value to every field, but leaves
        /// the version flag alone.
        /// </summary>
        internal bool Valid
        {
            get
            {
                if (!m_Exists)
                    return false;
                if (m_VersionChanged)
                    return false;
                for (int c = 0; c < m_Fields.Length; c++)
                {
                    if (!(m_Fields[c].Valid))
                        return false;
                }
                return true;
            }
            set
            {
                m_Exists = value;
                for (int c = 0; c < m_Fields.Length; c++)
                {
                    m_Fields[c].Valid = value;
                }
            }
        }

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

        internal int CurrentField
        {
            get
            {
                return m_CurrentField;
            }
        }

        /// <summary>
        /// Property names of the mapped fields, in field order.
        /// </summary>
        internal string[] Properties
        {
            get
            {
                string[] prop = new string[m_Fields.Length];
                for (int c = 0; c < prop.Length; c++)
                {
                    prop[c] = m_Fields[c].PropertyInfo.Name;
                }
                return prop;
            }
        }

        /// <summary>
        /// Gives one of three messages. When the table exists but is not valid and no field is
        /// invalid, the only remaining cause is the version flag, so the short version message is
        /// returned instead of the list.
        /// </summary>
        internal string ValidityMessage
        {
            get
            {
                if (m_Exists)
                {
                    if (Valid)
                    {
                        return String.Format("Table {0} is up to date", m_Name);
                    }
                    else
                    {
                        StringBuilder msg = new StringBuilder();
                        bool fldWrong = false;
                        msg.AppendFormat("Table {0} has the following anomalies:\n", m_Name);
                        for (int c = 0; c < m_Fields.Length; c++)
                        {
                            if (!(m_Fields[c].Valid))
                            {
                                msg.Append(m_Fields[c].ValidityMessage);
                                fldWrong = true;
                            }
                        }
                        if (!fldWrong)
                            return "Table version has changed";
                        return msg.ToString();
                    }
                }
                else
                {
                    return String.Format("Table {0} does not exist", m_Name);
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when the table exists and is up to date. For an
        /// existing table it collects the ALTER statements of each invalid field, then the version
        /// update. For a missing table it builds CREATE TABLE followed by the key and version
        /// properties and each field's extra statements.
        /// </summary>
        internal string[] UpdateCommands
        {
            get
            {
                List<string> commands = new List<string>();

                if (m_Exists)
                {
                    if (Valid)
                    {
                        return null;
                    }
                    else
                    {
                        for (int c = 0; c < m_Fields.Length; c++)
                        {
                            if (!m_Fields[c].Valid)
                            {
                                string[] cmds = m_Fields[c].UpdateString(String.Format("ALTER TABLE {0}",m_Name), m_Key);
                                for (int elt = 0; elt < cmds.Length; elt++)
                                    commands.Add(cmds[elt]);
                            }
                        }
                        // Comes after all column changes, so the stored version is only updated in
                        // the same batch as the ALTERs that bring the table to that version.
                        if (m_VersionChanged)
                            commands.Add(string.Format("sp_updateextendedproperty 'version','{0}','user','dbo','table','{1}'", m_Version, m_Name));
                    }
                }
                else
                {
                    // Every field except the last is followed by a comma, and the last closes the
                    // parenthesis. Fields A and B give "CREATE TABLE T (A-def,B-def)". With no
                    // fields, the last-field index is -1 and this throws; DefinitionValid checks
                    // for that case.
                    StringBuilder sb = new StringBuilder(512);
                    sb.AppendFormat("CREATE TABLE {0} (",m_Name);
                    for (int c=0; c<m_Fields.Length-1; c++)
                    {
                        sb.AppendFormat("{0},", m_Fields[c].CreationString);
                    }
                    sb.AppendFormat("{0})", m_Fields[m_Fields.Length - 1].CreationString);
                    commands.Add(sb.ToString());
                    commands.Add(string.Format("sp_addextendedproperty 'key','{0}','user','dbo','table','{1}'", m_Key, m_Name));
                    commands.Add(string.Format("sp_addextendedproperty 'version','{0}','user','dbo','table','{1}'", m_Version, m_Name));
                    // Each field is marked as existing first, then its UpdateString output is
                    // appended after the CREATE TABLE and property statements.
                    for (int c = 0; c < m_Fields.Length; c++)
                    {
                        m_Fields[c].Exists = true;
                        string [] cmds =m_Fields[c].UpdateString(String.Format("ALTER TABLE {0}", m_Name), m_Key);
                        for (int elt = 0; elt < cmds.Length; elt++)
                            commands.Add(cmds[elt]);
                    }
                }
                return commands.ToArray();
            }
        }

        /// <summary>
        /// One drop statement per index, in the order the indexes were added.
        /// </summary>
        internal string[] DropIndexesCommands
        {
            get
            {
                List<string> commands = new List<string>();
                for (int c=0; c<m_Index.Length; c++)
                {
                    commands.Add(m_Index[c].DeletionString);
                }
                return commands.ToArray();
            }
        }

        /// <summary>
        /// One create statement per index, in the order the indexes were added.
        /// </summary>
        internal string[] CreateIndexesCommands
        {
            get
            {
                List<string> commands = new List<string>();
                for (int c = 0; c < m_Index.Length; c++)
                {
                    commands.Add(m_Index[c].CreationString);
                }
                return commands.ToArray();
            }
        }

        /// <summary>
        /// Returns null when there is no description. Single quotes are doubled so the text stays
        /// one SQL literal; for example, it's becomes 'it''s'. The statement updates MS_Description
        /// if the property is already listed and adds it otherwise, so running it twice does not
        /// fail on a duplicate property.
        /// </summary>
        internal string CreateTableDescriptionCommand
        {
            get
            {
                if (String.IsNullOrEmpty(m_Description))
                    return null;
                return string.Format("if exists( select * from ::fn_listextendedproperty (NULL, 'user', 'dbo', 'table', '{1}', null, null) where name='MS_Description') exec sp_updateextendedproperty 'MS_Description', '{0}', 'user', 'dbo', 'table', '{1}' else exec sp_addextendedproperty 'MS_Description', '{0}', 'user', 'dbo', 'table', '{1}'", m_Description.Replace("'", "''"), m_Name);
            }
        }

        /// <summary>
        /// Field descriptions come first, in field order, skipping fields that return null. The
        /// table's own description is appended last, only when it is not empty.
        /// </summary>
        internal string[] CreateDescriptionCommands
        {
            get
            {
                string cmd;
                List<string> commands = new List<string>();
                for (int c = 0; c < m_Fields.Length; c++)
                {
                    cmd = m_Fields[c].DescriptionCommand(m_Name);
                    if (cmd != null)
                        commands.Add(cmd);
                }
                cmd = CreateTableDescriptionCommand;
                if (!String.IsNullOrEmpty(cmd))
                    commands.Add(cmd);
                return commands.ToArray();
            }
        }

        /// <summary>
        /// Delegates to the primary key, passing this table's key.
        /// </summary>
        internal string DropPkCommand
        {
            get
            {
                return m_PrimaryKey.DeletionString(m_Key);
            }
        }

        /// <summary>
        /// Delegates to the primary key, passing this table's key.
        /// </summary>
        internal string CreatePkCommand
        {
            get
            {
                return m_PrimaryKey.CreationString(m_Key);
            }
        }

        /// <summary>
        /// One GRANT per AddSecurity call, in call order. For example, role R with permission
        /// SELECT on table T gives "GRANT SELECT on [dbo].[T] TO [R]".
        /// </summary>
        internal string[] HandleSecurityCommands
        {
            get
            {
                var commands = new List<string>();

                foreach (var perm in m_security)
                {
                    commands.Add($"GRANT {perm.Item2} on [dbo].[{m_Name}] TO [{perm.Item1}]");
                }

                return commands.ToArray();
            }
        }


        /// <summary>
        /// A definition needs a non-empty name and at least one field; UpdateCommands relies on the
        /// second rule when building CREATE TABLE.
        /// </summary>
        internal bool DefinitionValid
        {
            get
            {
                if (m_Fields.Length == 0)
                    return false;
                if (String.IsNullOrEmpty(m_Name))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Matches the database column name against field names with a case-sensitive Equals, and
        /// the first match wins. A match selects the field for the Check* calls and marks it as
        /// existing; no match sets the selection to -1.
        /// </summary>
        internal void CheckField(string name)
        {
            for (int c = 0; c < m_Fields.Length; c++)
            {
                if (m_Fields[c].Name.Equals(name))
                {
                    m_CurrentField = c;
                    m_Fields[c].Exists = true;
                    return;
                }
            }
            m_CurrentField = -1;
        }

        /// <summary>
        /// Acts on the field chosen by the last CheckField call. If that call matched nothing, the
        /// index is -1 and the array access throws IndexOutOfRangeException; the same holds for the
        /// three methods below.
        /// </summary>
        internal void CheckDataType(string val)
        {
            m_Fields[m_CurrentField].CheckDataType(val);
        }

        internal void CheckDefault(string val)
        {
            m_Fields[m_CurrentField].CheckDefault(val);
        }

        internal void CheckNullable(string val)
        {
            m_Fields[m_CurrentField].CheckNullable(val);
        }

        internal void CheckLength(string val)
        {
            m_Fields[m_CurrentField].CheckLength(val);
        }

        /// <summary>
        /// Copies the array, appends and copies it back, so each add costs time in proportion to
        /// the fields already present. The table name is passed as the field's first argument.
        /// </summary>
        internal void AddField(PropertyInfo propInfo, string name, SqlDbType type, int length, bool doNotShrink, bool nullable,string description, string collate, string defValue, string computedExpression, bool persisted, string postUpdate)
        {
            List<Field> flds = new List<Field>(m_Fields);
            flds.Add(new Field(Name, propInfo, name, type, length, doNotShrink, description, collate, nullable, defValue,computedExpression,persisted,postUpdate));
            m_Fields = flds.ToArray();
        }

        /// <summary>
        /// Appends an index bound to this table's name, using the same copy-and-replace approach as
        /// AddField.
        /// </summary>
        internal void AddIndex(string name, string[] columns, bool[] ascending, bool clustered)
        {
            List<Index> indx = new List<Index>(m_Index);
            indx.Add(new Index(m_Name, name, columns, ascending, clustered));
            m_Index = indx.ToArray();
        }

        /// <summary>
        /// Replaces any earlier primary key; only the last call counts.
        /// </summary>
        internal void AddPrimaryKey(string[] columns, bool[] ascending, bool clustered)
        {
            m_PrimaryKey = new PrimaryKey(m_Name,columns,ascending,clustered);
        }

        /// <summary>
        /// Applies to every field whose column name matches exactly; an unknown name changes
        /// nothing.
        /// </summary>
        internal void SetIdentity(string name, decimal seed, decimal increment)
        {
            for (int c = 0; c < m_Fields.Length; c++)
            {
                if (m_Fields[c].Name.Equals(name))
                {
                    m_Fields[c].SetIdentity(seed, increment);
                }
            }
        }

        internal void AddSecurity(string role, string permission)
        {
            m_security.Add(new Tuple<string, string>(role, permission));
        }

        internal void PrepareAddCommand(SqlCommand command, object obj, string[] ignoreList, bool initialize)
        {
            string paramName;
            object objValue;

            if (initialize)
            {
                List<string> lstFields = new List<string>();
                List<string> lstParams = new List<string>();
                command.Parameters.Clear();
                foreach (Field fld in m_Fields)
                {
                    bool ignore = false;
                    for (int c = 0; c < ignoreList.Length; c++)
                    {
                        // While building, ignore entries are compared, ignoring case, with the
                        // property name.
                        if (ignoreList[c].Equals(fld.PropertyInfo.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            ignore = true;
                            break;
                        }
                    }
                    if (ignore)
                        continue;
                    objValue = fld.PropertyInfo.GetValue(obj, null);

                    paramName = "@" + fld.Name;
                    lstFields.Add(fld.Name);
                    lstParams.Add(paramName);
                    SqlParameter param = new SqlParameter();
                    param.SqlDbType = fld.DbType;
                    param.Direction = ParameterDirection.Input;
                    param.ParameterName = paramName;
                    // A size is set only for positive sizes, so fields without a length keep the
                    // parameter's default size.
                    if (fld.Size>0)
                        param.Size = fld.Size;
                    // XML columns are sent as the document's InnerXml text; this assumes the
                    // property holds an XmlDocument.
                    if (fld.DbType == SqlDbType.Xml)
                        param.SqlValue = objValue != null ? (objValue as XmlDocument).InnerXml : DBNull.Value;
                    else
                        param.SqlValue = objValue != null ? objValue : DBNull.Value;
                    command.Parameters.Add(param);
                }
                command.CommandText = String.Format("INSERT INTO {0} ({1}) VALUES ({2})", m_Name, String.Join(",", lstFields.ToArray()), String.Join(",", lstParams.ToArray()));
            }
            else
            {
                // Refill branch: the command must already hold a parameter for every non-ignored
                // field, because the name-based indexer throws when a name is absent.
                foreach (Field fld in m_Fields)
                {
                    bool ignore = false;
                    for (int c = 0; c < ignoreList.Length; c++)
                    {
                        // In this branch the ignore entries are compared, ignoring case, with the
                        // column name fld.Name rather than the property name.
                        if (ignoreList[c].Equals(fld.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            ignore = true;
                            break;
                        }
                    }
                    if (ignore)
                        continue;
                    objValue = fld.PropertyInfo.GetValue(obj, null);
                    paramName = "@" + fld.Name;
                    if (fld.DbType == SqlDbType.Xml)
                        command.Parameters[paramName].SqlValue = objValue != null ? (objValue as XmlDocument).InnerXml : DBNull.Value;
                    else
                        command.Parameters[paramName].SqlValue = objValue!=null ? objValue : DBNull.Value;
                }
            }
        }

        internal void PrepareDeleteCommand(SqlCommand command, object obj, string[] ignoreList, bool initialize)
        {
            string paramName;
            object objValue;

            if (initialize)
            {
                List<string> lstFields = new List<string>();
                List<string> lstParams = new List<string>();
                command.Parameters.Clear();
                foreach (Field fld in m_Fields)
                {
                    bool ignore = false;
                    for (int c = 0; c < ignoreList.Length; c++)
                    {
                        if (ignoreList[c].Equals(fld.PropertyInfo.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            ignore = true;
                            break;
                        }
                    }
                    if (ignore)
                        continue;

                    objValue = fld.PropertyInfo.GetValue(obj, null);
                    lstFields.Add(fld.Name);
                    if (objValue == null)
                    {
                        lstParams.Add(" is null");
                    }
                    else
                    {
                        paramName = "@" + fld.Name;
                        lstParams.Add("=" + paramName);
                        SqlParameter param = new SqlParameter();
                        param.SqlDbType = fld.DbType;
                        param.Direction = ParameterDirection.Input;
                        param.ParameterName = paramName;
                        if (fld.Size > 0)
                            param.Size = fld.Size;
                        param.SqlValue = objValue;
                        command.Parameters.Add(param);
                    }
                }
                // Both lists grow together, one entry per field, so entry c of each list belongs
                // to the same column.
                string[] html = lstFields.ToArray();
                for (int c = 0; c<html.Length; c++)
                {
                    html[c] = html[c] + lstParams[c];
                }
                command.CommandText = String.Format("DELETE FROM {0} WHERE {1}", m_Name, String.Join(" AND ", html));
            }
            else
            {
                foreach (Field fld in m_Fields)
                {
                    bool ignore = false;
                    for (int c = 0; c < ignoreList.Length; c++)
                    {
                        if (ignoreList[c].Equals(fld.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            ignore = true;
                            break;
                        }
                    }
                    if (ignore)
                        continue;
                    objValue = fld.PropertyInfo.GetValue(obj, null);
                    paramName = "@" + fld.Name;
                    // A null value is "is null" in the text, with no parameter, so a field that
                    // changes between null and a value needs the command built again.
                    if ((objValue == null) == command.Parameters.Contains(paramName))
                    {
                        PrepareDeleteCommand(command, obj, ignoreList, true);
                        return;
                    }
                    // A null value has no parameter to update, so there is nothing more to do for
                    // this field.
                    if (objValue == null)
                        continue;
                    command.Parameters[paramName].SqlValue = objValue != null ? objValue : DBNull.Value;
                }
            }
        }

        internal void PrepareDeleteByPkCommand(SqlCommand command, object[] pks)
        {
            List<string> lstFields = new List<string>();
            List<string> lstParams = new List<string>();
            command.Parameters.Clear();
            for (int c=0; c<m_PrimaryKey.Fields.Length; c++)
            {
                foreach (Field fld in m_Fields)
                {
                    if (m_PrimaryKey.Fields[c].Equals(fld.Name))
                    {
                        lstFields.Add(fld.Name);
                        if (pks[c]==null)
                        {
                            lstParams.Add(" is null");
                        }
                        else
                        {
                            string paramName = "@" + fld.Name;
                            lstParams.Add("=" + paramName);
                            SqlParameter param = new SqlParameter();
                            param.SqlDbType = fld.DbType;
                            param.Direction = ParameterDirection.Input;
                            param.ParameterName = paramName;
                            if (fld.Size > 0)
                                param.Size = fld.Size;
                            param.SqlValue = pks[c]; ;
                            command.Parameters.Add(param);
                        }
                    }
                }
            }
            string[] html = lstFields.ToArray();
                for (int c = 0; c<html.Length; c++)
                {
                    html[c] = html[c] + lstParams[c];
                }
            command.CommandText = String.Format("DELETE FROM {0} WHERE {1}", m_Name, String.Join(" AND ", html));
        }

        /// <summary>
        /// Like the array overload, except that each key value is read from the matching property
        /// of pk instead of from an array.
        /// </summary>
        internal void PrepareDeleteByPkCommand(SqlCommand command, object pk)
        {
            List<string> lstFields = new List<string>();
            List<string> lstParams = new List<string>();
            command.Parameters.Clear();
            for (int c = 0; c < m_PrimaryKey.Fields.Length; c++)
            {
                foreach (Field fld in m_Fields)
                {
                    if (m_PrimaryKey.Fields[c].Equals(fld.Name))
                    {
                        lstFields.Add(fld.Name);
                        object objValue = fld.PropertyInfo.GetValue(pk,null);
                        if (objValue == null)
                        {
                            lstParams.Add(" is null");
                        }
                        else
                        {
                            string paramName = "@" + fld.Name;
                            lstParams.Add("=" + paramName);
                            SqlParameter param = new SqlParameter();
                            param.SqlDbType = fld.DbType;
                            param.Direction = ParameterDirection.Input;
                            param.ParameterName = paramName;
                            if (fld.Size > 0)
                                param.Size = fld.Size;
                            param.SqlValue = objValue;
                            command.Parameters.Add(param);
                        }
                    }
                }
            }
            string[] html = lstFields.ToArray();
            for (int c = 0; c < html.Length; c++)
            {
                html[c] = html[c] + lstParams[c];
            }
            command.CommandText = String.Format("DELETE FROM {0} WHERE {1}", m_Name, String.Join(" AND ", html));
        }

        internal void PrepareUpdateCommand(SqlCommand command, object objForPk, object obj, string[] ignoreList)
        {
            object objValue;
            List<string> lstFields = new List<string>();
            List<string> lstPkParams = new List<string>();
            List<string> lstUpdFields = new List<string>();
            List<string> lstUpdParams = new List<string>();
            command.Parameters.Clear();

            foreach (Field fld in m_Fields)
            {
                bool found = false;
                for (int p = 0; p < m_PrimaryKey.Fields.Length; p++)
                {
                    if(fld.Name.Equals(m_PrimaryKey.Fields[p]))
                    {
                        found = true;
                        // Key fields are not checked against ignoreList; they always take part in
                        // the WHERE clause.
                        objValue = fld.PropertyInfo.GetValue(objForPk, null);
                        if (objValue == null)
                        {
                            return;
                        }
                        string paramName = "@" + fld.Name;
                        lstFields.Add(fld.Name);
                        lstPkParams.Add("=" + paramName);
                        SqlParameter param = new SqlParameter();
                        param.SqlDbType = fld.DbType;
                        param.Direction = ParameterDirection.Input;
                        param.ParameterName = paramName;
                        if (fld.Size > 0)
                            param.Size = fld.Size;
                        param.SqlValue = objValue;
                        command.Parameters.Add(param);
                        break;
                    }
                }
                if (!found)
                {
                    bool ignore = false;
                    for (int c = 0; c < ignoreList.Length; c++)
                    {
                        // Here the ignore entries are compared with the property name, with
                        // case-sensitive matching.
                        if (ignoreList[c].Equals(fld.PropertyInfo.Name))
                        {
                            ignore = true;
                            break;
                        }
                    }
                    if (!ignore)
                    {
                        objValue = fld.PropertyInfo.GetValue(obj, null);
                        string paramName = "@" + fld.Name;
                        lstUpdFields.Add(fld.Name);
                        lstUpdParams.Add("=" + paramName);
                        SqlParameter param = new SqlParameter();
                        param.SqlDbType = fld.DbType;
                        param.Direction = ParameterDirection.Input;
                        param.ParameterName = paramName;
                        if (fld.Size > 0)
                            param.Size = fld.Size;
                        if (fld.DbType == SqlDbType.Xml)
                            param.SqlValue = objValue != null ? (objValue as XmlDocument).InnerXml : DBNull.Value;
                        else
                            param.SqlValue = objValue != null ? objValue : DBNull.Value;
                        command.Parameters.Add(param);
                    }
                }
            }
            string[] htmlUpd = lstUpdFields.ToArray();
            for (int c = 0; c < htmlUpd.Length; c++)
            {
                htmlUpd[c] = htmlUpd[c] + lstUpdParams[c];
            }
            string[] htmlFld = lstFields.ToArray();
            for (int c = 0; c < htmlFld.Length; c++)
            {
                htmlFld[c] = htmlFld[c] + lstPkParams[c];
            }
            command.CommandText = String.Format("UPDATE {0} SET {1} WHERE {2}", m_Name, String.Join(",", htmlUpd), String.Join(" AND ", htmlFld));
        }

        /// <summary>
        /// Does nothing when count is zero or negative. With a filter, every non-ignored field
        /// becomes a condition, so a filter property left null becomes "col is null" rather than
        /// being skipped. Without a filter there is no WHERE clause. Ordering is checked for
        /// ignored fields too.
        /// </summary>
        internal void PrepareRetrieveCommand(SqlCommand command,int count,object filter,string[] order,bool [] ascending,string[] ignoreList)
        {
            if (count <= 0)
                return;
            string paramName;
            string ordering=null;
            string[] orderings = new string[order != null ? order.Length : 0];
            object objValue;

            List<string> lstFields = new List<string>();
            List<string> lstParams = new List<string>();
            command.Parameters.Clear();
            foreach (Field fld in m_Fields)
            {
                bool ignore = false;
                if (ignoreList != null)
                {
                    for (int c = 0; c < ignoreList.Length; c++)
                    {
                        if (ignoreList[c].Equals(fld.PropertyInfo.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            ignore = true;
                            break;
                        }
                    }
                }
                if (!ignore)
                {
                    if (filter != null)
                    {
                        objValue = fld.PropertyInfo.GetValue(filter, null);
                        lstFields.Add(fld.Name);
                        if (objValue == null)
                        {
                            lstParams.Add(" is null");
                        }
                        else
                        {
                            paramName = "@" + fld.Name;
                            lstParams.Add("=" + paramName);
                            SqlParameter param = new SqlParameter();
                            param.SqlDbType = fld.DbType;
                            param.Direction = ParameterDirection.Input;
                            param.ParameterName = paramName;
                            if (fld.Size > 0)
                                param.Size = fld.Size;
                            param.SqlValue = objValue;
                            command.Parameters.Add(param);
                        }
                    }
                }
                if (order != null)
                {
                    for (int c = 0; c < order.Length; c++)
                    {
                        if (order[c].Equals(fld.PropertyInfo.Name))
                        {
                            // Each column is kept at its place in the order array, so ORDER BY
                            // follows the order array, not the field declaration order.
                            // ascending[c] pairs with order[c], and a missing entry means
                            // ascending. With fields A then B, order {"B","A"} and ascending
                            // {false}, this gives "ORDER BY B DESC, A ASC". ascending must not
                            // be null whenever a name in order matches a property.
                            if (c >= ascending.Length || ascending[c])
                                orderings[c] = String.Format("{0} ASC", fld.Name);
                            else
                                orderings[c] = String.Format("{0} DESC", fld.Name);
                            break;
                        }
                    }
                }
            }

            // Drops the slots of order names that matched no property, so they add nothing to
            // ORDER BY.
            string[] ordered = Array.FindAll(orderings, o => o != null);
            if (ordered.Length > 0)
                ordering = "ORDER BY " + String.Join(", ", ordered);

            string[] html = lstFields.ToArray();
            for (int c = 0; c < html.Length; c++)
            {
                html[c] = html[c] + lstParams[c];
            }

            // Empty parts leave only spaces behind. For example, count 10 with no filter and no
            // order gives "SELECT TOP 10 * FROM T" plus trailing blanks; with filter A=1 it gives
            // "SELECT TOP 10 * FROM T WHERE A=@A ".
            command.CommandText = String.Format("SELECT TOP {0} * FROM {1} {2} {3} {4}", count,m_Name, html.Length != 0 ? "WHERE" : String.Empty, String.Join(" AND ", html), ordering);
        }

        /// <summary>
        /// Reads the reader's current row, so the caller must have called Read first. Result
        /// columns are matched to fields by exact column name. The instance is created through the
        /// type's parameterless constructor on the first match, so null comes back when no column
        /// matches any field.
        /// </summary>
        internal object Retrieve(Type type,SqlDataReader reader)
        {
            object rt=null;
            for (int c = 0; c < reader.FieldCount; c++)
            {
                string name = reader.GetName(c);
                foreach (Field fld in m_Fields)
                {
                    if (fld.Name.Equals(name))
                    {
                        if (rt == null)
                        {
                            rt = Activator.CreateInstance(type);
                        }
                        // A database null is written only to reference-type properties; value-type
                        // properties, including nullable ones, keep whatever the constructor gave
                        // them.
                        if (reader.IsDBNull(c))
                        {
                            if (!fld.PropertyInfo.PropertyType.IsValueType)
                            {
                                fld.PropertyInfo.SetValue(rt, null, null);
                            }
                        }
                        else
                        {
                            // XML text is parsed with whitespace preserved; an empty string gives
                            // an empty XmlDocument.
                            if (fld.PropertyInfo.PropertyType == typeof(XmlDocument))
                            {
                                string prp = reader.GetString(c);
                                XmlDocument xmlDoc = new XmlDocument();
                                xmlDoc.PreserveWhitespace = true;
                                try
                                {
                                    if (!String.IsNullOrEmpty(prp))
                                        xmlDoc.LoadXml(prp);
                                }
                                catch { }
                                fld.PropertyInfo.SetValue(rt, xmlDoc, null);
                            }
                            else
                            {
                                // A generic property type such as int? is converted to its first
                                // type argument, because Convert.ChangeType cannot target
                                // Nullable<T> directly.
                                if (fld.PropertyInfo.PropertyType.IsGenericType)
                                {
                                    fld.PropertyInfo.SetValue(rt, Convert.ChangeType(reader.GetValue(c), fld.PropertyInfo.PropertyType.GetGenericArguments()[0]), null);
                                }
                                else
                                {
                                    fld.PropertyInfo.SetValue(rt, Convert.ChangeType(reader.GetValue(c), fld.PropertyInfo.PropertyType), null);

                                }
                            }
                        }
                    }
                }
            }
            return rt;
        }

        internal object XmlRetrieve(Type type, XmlReader reader)
        {
            return null;
        }
    }

    /// <summary>
    /// Describes one column of an index or primary key: its name, its position and its direction.
    /// The second constructor leaves the name null.
    /// </summary>
    internal class IndexPkField
    {
        internal string Field;
        internal int Ordinal;
        internal bool Ascending;
        internal IndexPkField(string field, int ordinal, bool ascending)
        {
            Field = field;
            Ordinal = ordinal;
            Ascending = ascending;
        }

        internal IndexPkField(int ordinal, bool ascending)
        {
            Field = null;
            Ordinal = ordinal;
            Ascending = ascending;
        }
    }

    /// <summary>
    /// Column name paired with the seed and increment of a SQL Server IDENTITY column.
    /// </summary>
    internal class IdentityField
    {
        internal string Field;
        internal decimal Seed;
        internal decimal Increment;
        internal IdentityField(string field, decimal seed, decimal increment)
        {
            Field = field;
            Seed = seed;
            Increment = increment;
        }
    }
}
