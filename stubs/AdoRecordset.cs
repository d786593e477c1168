// Stand-in for ADODB's Recordset, Fields and Field: the rows of one query held in memory, with
// the current position, the changes made through Field.Value and the rows added by AddNew, which
// the engine's dbs.updateRecordset writes back to its table.
using System;
using System.Collections;
using System.Collections.Generic;
using ADODB;

namespace stubs
{
    public class AdoRecordset : global::ADODB.Recordset
    {
        public List<string> Names = new List<string>();
        public List<object[]> Rows = new List<object[]>();
        public List<object[]> Originals = new List<object[]>();
        public string Table;
        public int Position;
        public EditModeEnum Mode = EditModeEnum.adEditNone;
        public AdoConnection Connection;

        public AdoRecordset() { }

        public AdoRecordset(List<string> names, List<object[]> rows, string table)
        {
            Names = names;
            Rows = rows;
            Table = table;
            foreach (object[] row in rows) Originals.Add((object[])row.Clone());
        }

        public object ActiveConnection { get { return Connection; } set { Connection = value as AdoConnection; } }
        public bool BOF { get { return Rows.Count == 0 || Position < 0; } }
        public bool EOF { get { return Rows.Count == 0 || Position >= Rows.Count; } }
        public Fields Fields { get { return new AdoFields(this); } }
        public int RecordCount { get { return Rows.Count; } }
        public EditModeEnum EditMode { get { return Mode; } }
        /// <summary>
        /// Fixed at 0 here, whereas ADO reports flags such as a new or modified record.
        /// </summary>
        public int Status { get { return 0; } }

        /// <summary>
        /// FieldList and Values are ignored, unlike ADO, which fills and saves the new row from
        /// them.
        /// </summary>
        public void AddNew(object FieldList = null, object Values = null)
        {
            Rows.Add(new object[Names.Count]);
            Originals.Add(null);
            Position = Rows.Count - 1;
            Mode = EditModeEnum.adEditAdd;
        }

        public void Close() { Rows.Clear(); Originals.Clear(); Position = 0; }
        public void Delete(AffectEnum AffectRecords = AffectEnum.adAffectCurrent) { Rows.RemoveAt(Position); Originals.RemoveAt(Position); }
        /// <summary>
        /// At EOF MoveNext, and at BOF MovePrevious, leave the position unchanged instead of
        /// raising an error as ADO does.
        /// </summary>
        public void MoveNext() { if (Position < Rows.Count) Position++; }
        public void MovePrevious() { if (Position >= 0) Position--; }
        public void MoveFirst() { Position = 0; }
        public void MoveLast() { Position = Rows.Count - 1; }

        public void Open(object Source = null, object ActiveConnection = null, CursorTypeEnum CursorType = CursorTypeEnum.adOpenUnspecified, LockTypeEnum LockType = LockTypeEnum.adLockUnspecified, int Options = -1)
        {
            AdoConnection connection = (ActiveConnection as AdoConnection) ?? Connection;
            if (connection == null) throw new InvalidOperationException("no connection for the recordset");
            AdoRecordset rows = connection.Query((string)Source);
            Names = rows.Names;
            Rows = rows.Rows;
            Originals = rows.Originals;
            Position = 0;
        }

        /// <summary>
        /// Both do nothing here; in ADO, UpdateBatch writes the pending changes and CancelBatch
        /// discards them.
        /// </summary>
        public void UpdateBatch(AffectEnum AffectRecords = AffectEnum.adAffectAll) { }
        public void CancelBatch(AffectEnum AffectRecords = AffectEnum.adAffectAll) { }

        /// <summary>
        /// SQLite gives integers as long; ADO gives the engine's fields as int.
        /// </summary>
        public static object FromDb(object value)
        {
            if (value is DBNull) return null;
            if (value is long l && l >= int.MinValue && l <= int.MaxValue) return (int)l;
            return value;
        }
    }

    public class AdoFields : Fields
    {
        readonly AdoRecordset rs;
        public AdoFields(AdoRecordset rs) { this.rs = rs; }
        public int Count { get { return rs.Names.Count; } }

        public Field this[object Index]
        {
            get
            {
                int i = Index is string name ? rs.Names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) : Convert.ToInt32(Index);
                if (i < 0 || i >= rs.Names.Count) throw new IndexOutOfRangeException("Item cannot be found in the collection corresponding to the requested name or ordinal: " + Index);
                return new AdoField(rs, i);
            }
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < rs.Names.Count; i++) yield return new AdoField(rs, i);
        }
    }

    public class AdoField : Field
    {
        readonly AdoRecordset rs;
        readonly int i;
        public AdoField(AdoRecordset rs, int i) { this.rs = rs; this.i = i; }

        object[] Row { get { if (rs.EOF || rs.BOF) throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted."); return rs.Rows[rs.Position]; } }

        public string Name { get { return rs.Names[i]; } }
        public DataTypeEnum Type { get { return Row[i] is int ? DataTypeEnum.adInteger : Row[i] is double ? DataTypeEnum.adDouble : DataTypeEnum.adVarWChar; } set { } }
        public int ActualSize { get { object v = Row[i]; return v == null ? 0 : v is byte[] b ? b.Length : v.ToString().Length; } }

        public dynamic Value
        {
            get { return Row[i]; }
            set
            {
                Row[i] = value;
                if (rs.Mode == EditModeEnum.adEditNone) rs.Mode = EditModeEnum.adEditInProgress;
            }
        }

        public object OriginalValue { get { object[] o = rs.Originals[rs.Position]; return o == null ? null : o[i]; } }
    }
}
