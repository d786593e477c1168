/*
 * Builds HTML checkboxes for active users read from the session's database, keeping only those
 * whose name or role appears in a comma-separated source list.
 */
using System;
using System.Web;
using System.Web.SessionState;

namespace view.mvc
{
    public partial class formToSelectResponsor : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {

        /// <summary>
        /// Returning true lets ASP.NET reuse one instance across requests, so it must hold no
        /// per-request state.
        /// </summary>
        public bool IsReusable { get { return true; } }

        void ShowUsers(HttpContext context, string source, ADODB.Recordset rs)
        {
            // The database comes from the session entry "dbs", which must already be set.
            context.Response.Write(UserBoxes((codataLib.Icolloa_dbs)context.Session["dbs"], source));
        }

        /// <summary>
        /// A checkbox for each user that the source (user names or roles, comma-separated; empty
        /// for all) names: its id the user's sid, its name the user's name.
        /// </summary>
        internal static string UserBoxes(codataLib.Icolloa_dbs dbs, string source)
        {
            // Null becomes empty and empty entries drop out: "a,,b" yields two names, while null
            // or "" yields none, which selects every user.
            string[] names = (source ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Only users with statusX above zero are listed, ordered by sid.
            ADODB.Recordset rs = dbs.executeReader("select sid,name,roleX from userX where statusX>0 order by sid");
            for (; !rs.EOF; rs.MoveNext())
            {
                // Wrapping roles in commas matches whole roles: "admin,editor" becomes
                // ",admin,editor,", which contains ",editor," but not ",edit,".
                string name = rs.Fields["name"].Value, roles = "," + rs.Fields["roleX"].Value + ",";
                if (names.Length == 0 || Array.Exists(names, n => n.Trim() == name || roles.Contains("," + n.Trim() + ",")))
                    sb.Append("<div><input type=checkbox id=" + rs.Fields["sid"].Value + " name=\"" + HttpUtility.HtmlAttributeEncode(name) + "\"><label for=" + rs.Fields["sid"].Value + ">" + HttpUtility.HtmlEncode(name) + "</label></div>");
            }
            return sb.ToString();
        }
    }
}
