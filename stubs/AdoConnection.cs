// Stand-in for ADODB's Connection with the ACE OLE DB provider over an Excel workbook (Data
// Source in the connection string), read with ExcelDataReader: OpenSchema(adSchemaTables) lists
// the sheets as Table_Name ("Sheet1$"), and "SELECT * FROM [Sheet1$]" gives the sheet's rows, its
// first row naming the fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ADODB;
using ExcelDataReader;

namespace stubs
{
    public class AdoConnection : global::ADODB.Connection
    {
        readonly Dictionary<string, List<object[]>> workbook = new Dictionary<string, List<object[]>>();
        readonly List<string> sheets = new List<string>();
        public string ConnectionString { get; set; }
        public string Provider { get; set; }
        public CursorLocationEnum CursorLocation { get; set; }

        public void Open(string ConnectionString = "", string UserID = "", string Password = "", int Options = -1)
        {
            string file = Regex.Match(ConnectionString.Length > 0 ? ConnectionString : this.ConnectionString, @"Data Source=(""[^""]*""|[^;]+)").Groups[1].Value.Trim('"');
            using (FileStream stream = File.OpenRead(file))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
                do
                {
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int c = 0; c < row.Length; c++) row[c] = reader.GetValue(c);
                        rows.Add(row);
                    }
                    sheets.Add(reader.Name);
                    workbook[reader.Name] = rows;
                } while (reader.NextResult());
        }

        public void Close() { workbook.Clear(); sheets.Clear(); }

        /// <summary>
        /// Schema, Restrictions and SchemaID are ignored and the sheet list always comes back,
        /// unlike ADO, where Schema selects the rowset returned.
        /// </summary>
        public global::ADODB.Recordset OpenSchema(SchemaEnum Schema, object Restrictions, object SchemaID)
        {
            List<object[]> rows = new List<object[]>();
            foreach (string sheet in sheets) rows.Add(new object[] { sheet + "$" });
            return new AdoRecordset(new List<string> { "Table_Name" }, rows, null) { Connection = this };
        }

        public AdoRecordset Query(string sql)
        {
            List<object[]> sheet;
            // Only the bracketed sheet name is read from sql; ADO would run the whole statement.
            if (!workbook.TryGetValue(Regex.Match(sql, @"\[([^\]]*)\$\]").Groups[1].Value, out sheet)) throw new Exception("no sheet in " + sql);
            List<string> names = new List<string>();
            int columns = sheet.Count > 0 ? sheet[0].Length : 0;
            for (int c = 0; c < columns; c++) names.Add(sheet[0][c] != null ? "" + sheet[0][c] : "F" + (c + 1));
            List<object[]> rows = sheet.GetRange(Math.Min(1, sheet.Count), Math.Max(sheet.Count - 1, 0));
            return new AdoRecordset(names, rows, null) { Connection = this };
        }
    }
}
