/*
 * Builds and runs parameterised UPDATE and INSERT statements over an ADODB connection from a
 * column-name-to-value dictionary, and returns the affected-row count that ADODB reports. Update
 * and Insert both bracket-quote each column name and append one positional ? parameter per
 * non-null value, in dictionary enumeration order, so the ? markers and the Parameters collection
 * stay aligned. DataType maps the runtime type of each value to an ADODB DataTypeEnum. The table
 * name is placed into the SQL text exactly as given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ADODB;

namespace ADO.NetWrapper
{
    public class ADONetWrapper
    {
        /// <summary>
        /// Set once by the constructor and assigned as ActiveConnection of every Command this class
        /// builds.
        /// </summary>
        private Connection _connection;
        public ADONetWrapper(Connection connection)
        {
            _connection = connection;
        }
        
        /// <summary>
        /// Null values become a literal NULL with no parameter, so only non-null entries use a ?
        /// slot. The key parameter is appended last to match the final ? in the WHERE clause.
        /// Example: {A=1, B=null} with pkField Id gives SET [A] = ?,[B] = NULL WHERE [Id] = ? with
        /// two parameters, 1 and then pkValue.
        /// </summary>
        public int Update(string table, Dictionary<string,object>parameters,string pkField,object pkValue)
        {
            //Update the fields that we were given
            string sql = "UPDATE {0} SET {1} WHERE [{2}] = ?";
            string fields = "";
            object recsAffected;
            ADODB.Command cmd = new ADODB.Command();
            cmd.ActiveConnection = this._connection;
            cmd.CommandType = ADODB.CommandTypeEnum.adCmdText;
            foreach (KeyValuePair<string, object> kvp in parameters)
            {
                if (string.IsNullOrEmpty(fields) == false)
                {
                    fields += ",";
                }

                if (kvp.Value == null)
                {
                    // Doubling each closing bracket keeps a name such as a]b inside its brackets
                    // as [a]]b].
                    fields += string.Format("[{0}] = NULL",kvp.Key.Replace("]", "]]"));

                }
                else
                {
                    fields += string.Format("[{0}] = ?",kvp.Key.Replace("]", "]]"),kvp.Key);
                    // The parameter is created as adEmpty with size 0 and then typed by DataType,
                    // so a value of an unmapped type stays adEmpty.
                    Parameter param = cmd.CreateParameter("", ADODB.DataTypeEnum.adEmpty,ADODB.ParameterDirectionEnum.adParamInput,0);
                    param.Type = DataType(kvp.Value);
                    if (param.Type == DataTypeEnum.adDecimal)
                    {
                        // Decimal parameters carry a fixed precision of 19 and scale of 4 for
                        // every decimal value.
                        param.Precision = 19;
                        param.NumericScale = 4;
                    }
                    if (kvp.Value is string)
                    {
                        // A string parameter is sized to the string's length, and an empty string
                        // gets size 1 so the size is never 0.
                        param.Size = (((string)kvp.Value).Length == 0 ? 1 : ((string)kvp.Value).Length);
                    }
                    param.Value = kvp.Value;
                    cmd.Parameters.Append(param);
                }
            }
            Parameter pkParam = cmd.CreateParameter("", ADODB.DataTypeEnum.adEmpty,ADODB.ParameterDirectionEnum.adParamInput,0);
            // The key parameter is typed by DataType like the others but gets no decimal precision
            // or scale.
            pkParam.Type = DataType(pkValue);
            if (pkValue is string)
            {
                pkParam.Size = (((string)pkValue).Length == 0 ? 1 : ((string)pkValue).Length);
            }
            pkParam.Value = pkValue;
            cmd.Parameters.Append(pkParam);

            // pkField is null-conditional, so a null key name formats as [] = ?.
            sql = string.Format(sql,table,fields,pkField?.Replace("]", "]]"));
            cmd.CommandText = sql;
            // Execute fills recsAffected with the row count, which is cast to int for callers that
            // treat 0 or less as failure.
            cmd.Execute(out recsAffected);
            return (int)recsAffected;
        }
        /// <summary>
        /// Inserts one row from only the non-null entries; null values are left out entirely, so
        /// those columns take their database defaults. Example: {A=1, B=null, C="x"} gives INSERT
        /// INTO t ([A],[C]) VALUES(?,?) with parameters 1 and "x".
        /// </summary>
        public int Insert(string table, Dictionary<string, object> parameters)
        {
            string sql = "INSERT INTO {0} ({1}) VALUES({2}) ";
            string fields = "";
            string values = "";
            object recsAffected;
            ADODB.Command cmd = new ADODB.Command();
            cmd.ActiveConnection = this._connection;
            cmd.CommandType = ADODB.CommandTypeEnum.adCmdText;
            foreach (KeyValuePair<string, object> kvp in parameters)
            {
                if (kvp.Value != null)
                {
                    // fields and values grow together, and each gets a comma before every entry
                    // after the first.
                    if (string.IsNullOrEmpty(fields)==false)
                    {
                        fields += ",";
                    }
                    if(string.IsNullOrEmpty(values)==false)
                    {
                        values += ",";
                    }
                    fields += string.Format("[{0}]", kvp.Key.Replace("]", "]]"));
                    values += "?";
                    Parameter param = cmd.CreateParameter("", ADODB.DataTypeEnum.adEmpty, ADODB.ParameterDirectionEnum.adParamInput, 0);
                    param.Type = DataType(kvp.Value);
                    if(param.Type==DataTypeEnum.adDecimal)
                    {
                        param.Precision = 19;
                        param.NumericScale = 4;
                    }
                    if(kvp.Value is string)
                    {
                        param.Size = (((string)kvp.Value).Length == 0 ? 1 : ((string)kvp.Value).Length);
                    }
                    param.Value = kvp.Value;
                    cmd.Parameters.Append(param);
                }
            }
            sql = string.Format(sql, table, fields, values);
            cmd.CommandText = sql;
            cmd.Execute(out recsAffected);
            return (int)recsAffected;
        }

        /// <summary>
        /// Each check is independent and the tested types are distinct, so at most one matches.
        /// Null or any other type, for example short or byte[], yields adEmpty.
        /// </summary>
        private DataTypeEnum DataType(object obj)
        {
            DataTypeEnum dataType = DataTypeEnum.adEmpty;
            if (obj is int) { dataType = DataTypeEnum.adInteger; }
            if (obj is string) { dataType = DataTypeEnum.adVarChar; }
            if (obj is DateTime) { dataType = DataTypeEnum.adDate; }
            if (obj is double) { dataType = DataTypeEnum.adDouble; }
            if (obj is decimal) { dataType = DataTypeEnum.adDecimal; }
            if (obj is bool) { dataType = DataTypeEnum.adBoolean; }
            if (obj is long) { dataType = DataTypeEnum.adBigInt; }
            if (obj is float) { dataType = DataTypeEnum.adSingle; }
            if (obj is Guid) { dataType = DataTypeEnum.adGUID; }
            return dataType;
        }
    }
}
