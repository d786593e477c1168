// Stand-in for ADODB's Connection with the ACE OLE DB provider over an Excel workbook.
using System;
using ADODB;

namespace stubs
{
    public class AdoConnection : global::ADODB.Connection
    {
        public string ConnectionString { get; set; }
        public string Provider { get; set; }
        public CursorLocationEnum CursorLocation { get; set; }

        public void Open(string ConnectionString = "", string UserID = "", string Password = "", int Options = -1)
        {
            throw new NotImplementedException("Excel workbooks are not read yet");
        }

        public void Close() { }

        public global::ADODB.Recordset OpenSchema(SchemaEnum Schema, object Restrictions, object SchemaID)
        {
            throw new NotImplementedException("Excel workbooks are not read yet");
        }

        public AdoRecordset Query(string sql)
        {
            throw new NotImplementedException("Excel workbooks are not read yet");
        }
    }
}
