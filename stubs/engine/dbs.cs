// Stand-in for the engine's dbs: the site's database in SQLite. The pages' SQL is written for
// Access (#date#, select top N, double-quoted strings); Translate turns it into SQLite's.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace stubs
{
    public class dbs : codataLib.Icolloa_dbs
    {
        readonly SqliteConnection connection;

        public dbs(string file)
        {
            connection = new SqliteConnection("Data Source=" + file + ";Version=3;");
            connection.Open();
        }

        public void close() { lock (connection) connection.Close(); }

        /// <summary>
        /// Access SQL to SQLite: #...# and "..." become '...', and select top N becomes a limit.
        /// </summary>
        public static string Translate(string sql)
        {
            StringBuilder sb = new StringBuilder();
            string limit = "";
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"')
                {
                    StringBuilder text = new StringBuilder();
                    int j = i + 1;
                    for (; j < sql.Length; j++)
                    {
                        if (sql[j] == c) { if (j + 1 < sql.Length && sql[j + 1] == c) { text.Append(c); j++; } else break; }
                        else text.Append(sql[j]);
                    }
                    sb.Append('\'').Append(text.ToString().Replace("'", "''")).Append('\'');
                    i = j;
                }
                else if (c == '#' && sql.IndexOf('#', i + 1) > i)
                {
                    int j = sql.IndexOf('#', i + 1);
                    sb.Append('\'').Append(sql.Substring(i + 1, j - i - 1).Replace("'", "''")).Append('\'');
                    i = j;
                }
                else
                {
                    Match top = Regex.Match(sql.Substring(i), @"^top\s+(\d+)\s", RegexOptions.IgnoreCase);
                    if (top.Success && limit.Length == 0 && Regex.IsMatch(sb.ToString(), @"select\s+(distinct\s+)?$", RegexOptions.IgnoreCase))
                    {
                        limit = " limit " + top.Groups[1].Value;
                        i += top.Length - 1;
                    }
                    else sb.Append(c);
                }
            }
            return sb.ToString().TrimEnd(' ', ';') + limit;
        }

        public static string TableOf(string sql)
        {
            Match m = Regex.Match(sql, @"\bfrom\s+\[?([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        SqliteCommand Command(string sql, object[] values)
        {
            SqliteCommand cmd = new SqliteCommand(sql, connection);
            for (int i = 0; values != null && i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>
        /// Runs SQLite SQL whose values are the parameters @p0, @p1, ...
        /// </summary>
        public AdoRecordset Query(string sql, params object[] values)
        {
            lock (connection)
            {
                using (SqliteCommand cmd = Command(sql, values))
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    List<string> names = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++) names.Add(reader.GetName(i));
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++) row[i] = AdoRecordset.FromDb(reader.GetValue(i));
                        rows.Add(row);
                    }
                    return new AdoRecordset(names, rows, TableOf(sql));
                }
            }
        }

        public int Execute(string sql, params object[] values)
        {
            lock (connection) using (SqliteCommand cmd = Command(sql, values)) return cmd.ExecuteNonQuery();
        }

        public object Scalar(string sql, params object[] values)
        {
            AdoRecordset rs = Query(sql, values);
            return rs.Rows.Count == 0 ? null : rs.Rows[0][0];
        }

        public dynamic executeScalar(string sql) { return Scalar(Translate(sql)); }
        public int executeNonQuery(string sql) { return Execute(Translate(sql)); }
        public global::ADODB.Recordset executeReader(string sql) { return Query(Translate(sql)); }
        public global::ADODB.Recordset executeReadQuery(string sql) { return Query(Translate(sql)); }
        public global::ADODB.Recordset executeQuery(string sql) { return Query(Translate(sql)); }

        public string getList(string sql, string prefix, string separator)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object[] row in Query(Translate(sql)).Rows) sb.Append(prefix).Append(row[0]).Append(separator);
            return sb.ToString();
        }

        /// <summary>
        /// Writes the current row back: an added row is inserted (with the table's next sid when
        /// its sid is 0 or empty), a changed one updated by its sid.
        /// </summary>
        public int updateRecordset(global::ADODB.Recordset recordset, int reserved = 0)
        {
            AdoRecordset rs = (AdoRecordset)recordset;
            object[] row = rs.Rows[rs.Position], original = rs.Originals[rs.Position];
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            int sid = rs.Names.FindIndex(x => x.Equals("sid", StringComparison.OrdinalIgnoreCase));
            bool newSid = original == null && sid >= 0 && (row[sid] == null || Equals(row[sid], 0));
            for (int i = 0; i < rs.Names.Count; i++)
            {
                if (newSid && i == sid) continue;
                if (original == null ? row[i] != null : !Equals(row[i], original[i]))
                {
                    names.Add(rs.Names[i]);
                    values.Add(row[i] == null ? null : row[i] is int || row[i] is long || row[i] is double ? row[i] : row[i].ToString());
                }
            }
            int n = 0;
            if (original == null)
            {
                string[] marks = new string[names.Count];
                for (int i = 0; i < marks.Length; i++) marks[i] = "@p" + i;
                lock (connection)
                {
                    n = Execute("insert into " + rs.Table + "(" + string.Join(",", names) + ") values(" + string.Join(",", marks) + ")", values.ToArray());
                    if (newSid) row[sid] = AdoRecordset.FromDb(Scalar("select last_insert_rowid()"));
                }
            }
            else if (names.Count > 0)
            {
                string[] sets = new string[names.Count];
                for (int i = 0; i < sets.Length; i++) sets[i] = names[i] + "=@p" + i;
                values.Add(original[sid]);
                n = Execute("update " + rs.Table + " set " + string.Join(",", sets) + " where sid=@p" + names.Count, values.ToArray());
            }
            rs.Originals[rs.Position] = (object[])row.Clone();
            rs.Mode = global::ADODB.EditModeEnum.adEditNone;
            return n;
        }

        dynamic codataLib.Icolloa_dbs.executeScalar(string sql, ref object reserved) { return executeScalar(sql); }
        int codataLib.Icolloa_dbs.executeNonQuery(string sql, ref object reserved) { return executeNonQuery(sql); }
        global::ADODB.Recordset codataLib.Icolloa_dbs.executeReader(string sql, ref object reserved) { return executeReader(sql); }
        global::ADODB.Recordset codataLib.Icolloa_dbs.executeReadQuery(string sql, ref object reserved) { return executeReadQuery(sql); }
        global::ADODB.Recordset codataLib.Icolloa_dbs.executeQuery(string sql, ref object reserved) { return executeQuery(sql); }
    }
}
