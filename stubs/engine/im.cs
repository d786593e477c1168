// Stand-in for the engine's im: a group's messages (imXmessage), ten a page, oldest first.
using System;
using System.Text;
using System.Web;

namespace stubs
{
    public class im : cosvrLib.Icolloa_im
    {
        readonly dbs db;
        public im(dbs db) { this.db = db; }

        /// <summary>
        /// Page 0 is the first; pages comes back as the number of pages.
        /// </summary>
        public string getHistory(int uid, int stype, int groupSid, int page, ref int pages)
        {
            int count = Convert.ToInt32(db.Scalar("select count(*) from imXmessage where groupSid=@p0 and statusX>0", groupSid));
            pages = Math.Max((count + 9) / 10, 1);
            AdoRecordset rows = db.Query("select senderXSource, createdTime, contentX from imXmessage where groupSid=@p0 and statusX>0 order by sid limit 10 offset @p1", groupSid, (Math.Max(page, 1) - 1) * 10);
            StringBuilder sb = new StringBuilder();
            foreach (object[] row in rows.Rows)
                sb.Append("<p class=imXmessage><b>").Append(HttpUtility.HtmlEncode(row[0])).Append("</b> ").Append(row[1]).Append("<br>").Append(row[2]).Append("</p>");
            return sb.ToString();
        }
    }
}
