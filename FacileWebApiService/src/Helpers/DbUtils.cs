using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using Serilog;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// Database helpers every model and controller calls: settings, connections, query adaptation
    /// to the configured engine, and the mapping between models and readers or commands.
    /// </summary>
    public static partial class DbUtils
    {
        private static Startup _startup;
        private static readonly object _lock = new object();

        /// <summary>
        /// Folder of the running program: cfg\ and Log\ live beside it.
        /// </summary>
        public static string GetProgramPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Settings read once from cfg\startup.json beside the program.
        /// </summary>
        public static Startup GetStartupOptions()
        {
            lock (_lock)
            {
                if (_startup == null)
                    _startup = JsonConvert.DeserializeObject<Startup>(File.ReadAllText(GetProgramPath() + "\\cfg\\startup.json"));
                return _startup;
            }
        }

        /// <summary>
        /// Company settings: the row of admin.ditte for Startup.Ditta, read once.
        /// </summary>
        public static DitteDb GetImpoOptions()
        {
            if (Program.facile_db_impo != null)
                return Program.facile_db_impo;
            var impo = new DitteDb();
            using (var conn = new OdbcConnection(GetConnectionString()))
            {
                conn.Open();
                var cmd = new OdbcCommand(QueryAdapt("SELECT * FROM admin.ditte WHERE dit_codice = ?", 1), conn);
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = GetStartupOptions().Ditta;
                OdbcDataReader reader = cmd.ExecuteReader();
                if (!reader.Read())
                    throw new RsaException(RsaException.NotFoundMsg + " (ditta " + GetStartupOptions().Ditta + ")", RsaException.NotFoundErr);
                SqlRead(ref reader, ref impo);
                reader.Close();
            }
            Program.facile_db_impo = impo;
            return impo;
        }

        /// <summary>
        /// Name of the current database.
        /// </summary>
        public static string GetDatabase()
        {
            return GetStartupOptions().Archivio;
        }

        /// <summary>
        /// ODBC connection string: the current database for anno 0 or the current year, the
        /// archive of that year otherwise.
        /// </summary>
        public static string GetConnectionString(int anno = 0, bool traceMode = false)
        {
            Startup opt = GetStartupOptions();
            string database = opt.Archivio;
            if (anno != 0 && anno != DateTime.Today.Year)
                database += "_" + anno;
            string conn = "Driver={" + opt.OdbcDriver + "};Server=" + opt.Host + ";Port=" + opt.DbPort + ";Database=" + database + ";";
            if (traceMode)
                Log.Debug("Connessione a {Conn}", conn);
            if (opt.DbType == (int)RsaDbType.POSTGRESQL_DB)
                conn += "BoolsAsChar=0;MaxVarcharSize=65535;";
            return conn + "Uid=" + opt.User + ";Pwd=" + opt.Password + ";";
        }

        private static readonly Regex TopSkip = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s+(\d+)(?:\s+SKIP\s+(\d+))?\s+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Adapts a query written for FairCom (SELECT TOP n SKIP m) to the configured engine, and
        /// limits it to top rows after skip when top is above 0.
        /// </summary>
        public static string QueryAdapt(string sql, long top = 0, long skip = 0)
        {
            Match m = TopSkip.Match(sql);
            if (m.Success)
            {
                sql = m.Groups[1].Value + sql.Substring(m.Length);
                if (top <= 0)
                    top = long.Parse(m.Groups[2].Value);
                if (skip <= 0 && m.Groups[3].Success)
                    skip = long.Parse(m.Groups[3].Value);
            }
            if (GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
            {
                if (top <= 0)
                    return sql;
                m = Regex.Match(sql, @"^\s*SELECT\s+(?:DISTINCT\s+)?", RegexOptions.IgnoreCase);
                return sql.Insert(m.Length, "TOP " + top + (skip > 0 ? " SKIP " + skip : "") + " ");
            }
            sql = AdaptToPostgreSql(sql);
            if (top > 0)
                sql += " LIMIT " + top;
            if (skip > 0)
                sql += " OFFSET " + skip;
            return sql;
        }

        /// <summary>
        /// Lock clause added to a search that reads a row about to be written.
        /// </summary>
        public static string GetSearchLockString()
        {
            return GetLockString(LockType.LOCK_TYPE_WRITE);
        }

        public static string GetLockString(LockType type)
        {
            switch (type)
            {
                case LockType.LOCK_TYPE_WRITE:
                    return " FOR UPDATE";
                case LockType.LOCK_TYPE_SHARE:
                    return " FOR SHARE";
                default:
                    return "";
            }
        }

        /// <summary>
        /// True when the error is a duplicate key (SQLSTATE 23505).
        /// </summary>
        public static bool IsDupKeyErr(OdbcException ex)
        {
            return ex.Errors.Cast<OdbcError>().Any(e => e.SQLState == "23505")
                || ex.Message.IndexOf("duplicate key", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #region Model mapping

        /// <summary>
        /// Column name of a property: the name given by [RsaDb], else the property name.
        /// </summary>
        private static string ColumnName(PropertyInfo p)
        {
            var db = p.GetCustomAttribute<RsaDbAttribute>();
            return db?.Name ?? p.Name;
        }

        private static bool IsWritable(PropertyInfo p)
        {
            var db = p.GetCustomAttribute<RsaDbAttribute>();
            var wr = p.GetCustomAttribute<RsaWritableAttribute>();
            return p.CanWrite && (db == null || db.Writable) && (wr == null || wr.Writable);
        }

        private static IEnumerable<PropertyInfo> Fields<T>(T obj)
        {
            return (obj == null ? typeof(T) : obj.GetType()).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsColumnType(p.PropertyType));
        }

        private static bool IsColumnType(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                || t == typeof(TimeSpan) || t == typeof(byte[]) || t == typeof(Guid);
        }

        /// <summary>
        /// Sets every column property to its empty value: numbers 0, bool false, nullable and
        /// dates null, strings "" (or null when emptyStrings is false), byte arrays empty.
        /// </summary>
        public static void Initialize<T>(ref T obj, bool emptyStrings = true)
        {
            if (obj == null)
                return;
            foreach (PropertyInfo p in Fields(obj).Where(p => p.CanWrite))
            {
                Type t = p.PropertyType;
                if (t == typeof(string))
                    p.SetValue(obj, emptyStrings ? "" : null);
                else if (t == typeof(DateTime))
                    p.SetValue(obj, DateTime.MinValue);
                else if (t == typeof(byte[]))
                    p.SetValue(obj, new byte[0]);
                else if (t.IsValueType && Nullable.GetUnderlyingType(t) == null)
                    p.SetValue(obj, Activator.CreateInstance(t));
                else
                    p.SetValue(obj, null);
            }
        }

        /// <summary>
        /// Reads the current row into the object: each property from the column of the same name,
        /// skipping the excluded ones and those the query does not return. Strings are trimmed
        /// unless trim is false.
        /// </summary>
        public static void SqlRead<T>(ref OdbcDataReader reader, ref T obj, List<string> exclude = null, bool trim = true)
        {
            var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
                if (!columns.ContainsKey(reader.GetName(i)))
                    columns.Add(reader.GetName(i), i);
            foreach (PropertyInfo p in Fields(obj).Where(p => p.CanWrite))
            {
                string name = ColumnName(p);
                if (exclude != null && exclude.Contains(name))
                    continue;
                if (!columns.TryGetValue(name, out int idx))
                    continue;
                object value = reader.IsDBNull(idx) ? null : reader.GetValue(idx);
                p.SetValue(obj, ConvertValue(value, p.PropertyType, trim));
            }
        }

        private static object ConvertValue(object value, Type type, bool trim = false)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
            {
                if (type == typeof(string))
                    return "";
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (t == typeof(string))
                return trim ? Convert.ToString(value).Trim() : Convert.ToString(value);
            if (t.IsInstanceOfType(value))
                return value;
            if (t.IsEnum)
                return Enum.ToObject(t, Convert.ChangeType(value, Enum.GetUnderlyingType(t)));
            if (t == typeof(bool) && value is string s)
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(TimeSpan))
                return value is DateTime dt ? dt.TimeOfDay : TimeSpan.Parse(Convert.ToString(value));
            if (t == typeof(Guid))
                return Guid.Parse(Convert.ToString(value));
            if (t == typeof(byte[]) && value is string b64)
                return Convert.FromBase64String(b64);
            return Convert.ChangeType(value, t);
        }

        /// <summary>
        /// Builds the INSERT (DB_INSERT, or DB_ADD, DB_INS, DB_ADD_ROW, DB_BULK_INS with no where) or UPDATE statement for the object on
        /// table, with one parameter a writable column; the caller adds the parameters of where
        /// after it. Columns named *_last_update take the database time, writable or not. Fields marked
        /// [RsaRequired] must not be empty.
        /// </summary>
        public static string SqlCommand<T>(ref OdbcCommand cmd, DbMessage msg, ref T obj, string table, string where = null, List<string> exclude = null)
        {
            cmd.Parameters.Clear();
            var names = new List<string>();
            var values = new List<string>();
            foreach (PropertyInfo p in Fields(obj).Where(f => IsWritable(f) || ColumnName(f).EndsWith("_last_update", StringComparison.OrdinalIgnoreCase)))
            {
                string name = ColumnName(p);
                if (exclude != null && exclude.Contains(name))
                    continue;
                object value = p.GetValue(obj);
                var req = p.GetCustomAttribute<RsaRequiredAttribute>();
                if (req != null && (value == null || (value is string str && string.IsNullOrWhiteSpace(str))
                                    || (value.GetType().IsPrimitive && Convert.ToDecimal(value) == 0)))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + " : " + req.Name, RsaException.CampoObbligatorioErr);
                names.Add(name);
                if (name.EndsWith("_last_update", StringComparison.OrdinalIgnoreCase))
                {
                    values.Add("CURRENT_TIMESTAMP");
                    continue;
                }
                values.Add("?");
                AddParameter(cmd, name, p.PropertyType, value);
            }
            if (msg == DbMessage.DB_INSERT || (string.IsNullOrWhiteSpace(where) && (msg == DbMessage.DB_ADD || msg == DbMessage.DB_INS || msg == DbMessage.DB_ADD_ROW || msg == DbMessage.DB_BULK_INS)))
                return "INSERT INTO " + table + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", values) + ")";
            return "UPDATE " + table + " SET " + string.Join(", ", names.Select((n, i) => n + " = " + values[i]))
                + (string.IsNullOrWhiteSpace(where) ? "" : " " + where.Trim());
        }

        private static void AddParameter(OdbcCommand cmd, string name, Type type, object value)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsEnum)
            {
                t = Enum.GetUnderlyingType(t);
                value = value == null ? null : Convert.ChangeType(value, t);
            }
            OdbcType odbc;
            if (t == typeof(string)) odbc = OdbcType.VarChar;
            else if (t == typeof(int) || t == typeof(uint) || t == typeof(ushort)) odbc = OdbcType.Int;
            else if (t == typeof(short) || t == typeof(byte) || t == typeof(sbyte)) odbc = OdbcType.SmallInt;
            else if (t == typeof(long) || t == typeof(ulong)) odbc = OdbcType.BigInt;
            else if (t == typeof(decimal)) odbc = OdbcType.Decimal;
            else if (t == typeof(double)) odbc = OdbcType.Double;
            else if (t == typeof(float)) odbc = OdbcType.Real;
            else if (t == typeof(bool)) odbc = OdbcType.Bit;
            else if (t == typeof(DateTime)) odbc = OdbcType.DateTime;
            else if (t == typeof(TimeSpan)) odbc = OdbcType.Time;
            else if (t == typeof(byte[])) odbc = OdbcType.VarBinary;
            else { odbc = OdbcType.VarChar; value = value?.ToString(); }
            if (t == typeof(string) && value == null)
                value = "";
            cmd.Parameters.Add("@" + name, odbc).Value = value ?? DBNull.Value;
        }

        /// <summary>
        /// Copies onto obj every property that the source object (a model or a JSON object of a
        /// patch) carries under the same name and that may be written.
        /// </summary>
        public static void MapField<T>(ref T obj, object source)
        {
            if (source == null)
                return;
            IDictionary<string, object> bag = source as IDictionary<string, object>;
            if (bag == null && source is Newtonsoft.Json.Linq.JObject jo)
                bag = jo.Properties().ToDictionary(x => x.Name, x => (object)x.Value);
            foreach (PropertyInfo p in Fields(obj).Where(IsWritable))
            {
                object value;
                if (bag != null)
                {
                    if (!bag.TryGetValue(p.Name, out value))
                        continue;
                    if (value is Newtonsoft.Json.Linq.JToken tok)
                        value = tok.ToObject(p.PropertyType);
                    else if (value is System.Text.Json.JsonElement el)
                        value = JsonConvert.DeserializeObject(el.GetRawText(), p.PropertyType);
                }
                else
                {
                    PropertyInfo sp = source.GetType().GetProperty(p.Name);
                    if (sp == null)
                        continue;
                    value = sp.GetValue(source);
                }
                p.SetValue(obj, ConvertValue(value, p.PropertyType));
            }
        }

        /// <summary>
        /// Trims every string property.
        /// </summary>
        public static void Trim<T>(ref T obj)
        {
            foreach (PropertyInfo p in Fields(obj).Where(p => p.CanWrite && p.PropertyType == typeof(string)))
                p.SetValue(obj, ((string)p.GetValue(obj))?.Trim());
        }

        /// <summary>
        /// Upper-cases every string property.
        /// </summary>
        public static void ToUpper<T>(ref T obj)
        {
            foreach (PropertyInfo p in Fields(obj).Where(p => p.CanWrite && p.PropertyType == typeof(string)))
                p.SetValue(obj, ((string)p.GetValue(obj))?.ToUpper());
        }

        #endregion

        #region Writes

        /// <summary>
        /// Runs the model's write on a new connection, inside a transaction that is committed when
        /// the write ends and rolled back when it throws.
        /// </summary>
        public static void SqlWrite<T1, T2>(WriteDel<T1, T2> write, DbMessage msg, ref T1 rec, ref T2 obj, bool joined = false)
        {
            using (var conn = new OdbcConnection(GetConnectionString()))
            {
                conn.Open();
                var cmd = new OdbcCommand { Connection = conn };
                SqlWrite(ref cmd, write, msg, ref rec, ref obj, joined);
            }
        }

        /// <summary>
        /// Runs the model's write on the given command, in a transaction of its own when
        /// useTransaction is set and the command has none yet.
        /// </summary>
        public static void SqlWrite<T1, T2>(ref OdbcCommand cmd, WriteDel<T1, T2> write, DbMessage msg, ref T1 rec, ref T2 obj, bool joined = false, bool useTransaction = true)
        {
            if (!useTransaction || cmd.Transaction != null)
            {
                write(ref cmd, msg, ref rec, ref obj, joined);
                return;
            }
            OdbcTransaction tr = cmd.Connection.BeginTransaction();
            cmd.Transaction = tr;
            try
            {
                write(ref cmd, msg, ref rec, ref obj, joined);
                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
            finally
            {
                cmd.Transaction = null;
            }
        }

        #endregion
    }
}
