/*
 * Answers the page's client-side requests with plain text for a user who has a workflow object in
 * session. Page_Load checks the query keys in a fixed order (sid, flowX, flowXWithObject, context)
 * and serves only the first one present, writing one result and returning. Numeric keys are
 * checked with isId before being put into SQL run through the application-wide database object.
 * Any other request gets an "error#" message.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Newtonsoft.Json;

namespace view.flow
{
    public class load : System.Web.UI.Page
    {
        /// <summary>
        /// True only for text that long.TryParse accepts, such as "42" or "-7". Null, "" and "4a"
        /// fail.
        /// </summary>
        private static bool isId(string value)
        {
            long number;
            return long.TryParse(value, out number);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires = -1; //request no cache
            comvcLib.Icolloa_workflow workflow = (comvcLib.Icolloa_workflow)Session["workflow"];
            if (workflow != null)
            {
                string str;
                str = Request.QueryString["sid"];
                if (str != null)
                {
                    if (!isId(str))
                    {
                        Response.Write("error# invalid request");
                        return;
                    }
                    comvcLib.Icolloa_catalogue ctlg;
                    ctlg = (comvcLib.Icolloa_catalogue)Session["catalogue"];
                    codataLib.Icolloa_dbs dbs;
                    dbs = (codataLib.Icolloa_dbs)Application["colloaDbs"];
                    // The column name comes from the catalogue's viewType, with "viewStandard" or
                    // "viewPhone" replaced by "flowX". For example, "viewPhone" selects column
                    // flowX.
                    Response.Write(dbs.executeScalar("select " + ctlg.viewType.Replace("viewStandard", "flowX").Replace("viewPhone", "flowX") + " from workflowX where sid=" + str));
                    str = null; dbs = null; ctlg = null;
                    return;
                }
                str = Request.QueryString["flowX"];
                if (str != null)
                {
                    if (!isId(str))
                    {
                        Response.Write("error# invalid request");
                        return;
                    }
                    codataLib.Icolloa_dbs dbs;
                    dbs = (codataLib.Icolloa_dbs)Application["colloaDbs"];
                    Response.Write(dbs.executeScalar("select valueMemo from settingX where sid=" + str));
                    str = null; dbs = null;
                    return;
                }
                str = Request.QueryString["flowXWithObject"];
                if (str != null)
                {
                    // The list is comma-separated, for example "5,12,3": the setting sid, the
                    // task/modello sid, and an optional psid. Only the first three parts are
                    // checked.
                    string[] ids = str.Split(',');
                    if (!isId(ids[0]) || (ids.Length > 1 && !isId(ids[1])) || (ids.Length > 2 && !isId(ids[2])))
                    {
                        Response.Write("error# invalid request");
                        return;
                    }
                    codataLib.Icolloa_dbs dbs = (codataLib.Icolloa_dbs)Application["colloaDbs"];
                    string s = dbs.executeScalar("select valueMemo from settingX where sid=" + ids[0]);
                    // After the setting memo, this appends "begin0," and the comma-joined
                    // flowProcX values of messages whose stype is not -1. The psid is the third
                    // id, or else the largest psid recorded for this modelloSid.
                    s = s + "<!--seperator-->begin0,"
                        + dbs.getList(
                            "select flowProcX from messageX where stype<>-1 and psid="
                            + (ids.Length > 2 ? ids[2] : dbs.executeScalar("select max(psid) from messageX where modelloSid=" + ids[1]))
                            + " and modelloSid=" + ids[1],
                            "", ",")
                        + "<!--seperator-->";
                    // Missing fills the optional ref argument of executeReader.
                    object o = System.Reflection.Missing.Value; ADODB.Recordset rs = dbs.executeReader("select statusX,procX from taskX where sid=" + ids[1],ref o);
                    // Both branches add exactly one separator, so the client always receives the
                    // same number of parts. When the task row is missing, the status and proc
                    // parts are empty.
                    if (!rs.EOF)
                    {
                        s = s + rs.Fields[0].Value + "<!--seperator-->" + rs.Fields[1].Value;
                    }
                    else
                    {
                        s = s + "<!--seperator-->";
                    }
                    rs.Close();
                    rs = null; dbs = null;
                    Response.Write(s);
                    return;
                }
                str = Request.QueryString["context"];
                if (str != null)
                {
                    // Convert.ToInt32 throws on non-numeric text rather than returning an "error#"
                    // response.
                    int _context = Convert.ToInt32(str);
                    object rtn = System.Type.Missing; object args = System.Type.Missing; object resource = System.Type.Missing; object style = System.Type.Missing; object addon = System.Type.Missing;
                    // The Type.Missing placeholders are passed by reference. Only args, as filled
                    // in by onInput, is written back.
                    workflow.onInput(_context, ref rtn, ref args, ref resource, ref style, ref addon);
                    Response.Write(args);
                    return;
                }
                // None of the recognised query keys was present.
                Response.Write("error# invalid request");
            }
            else
            {
                // There is no workflow object in session, so no request is served.
                Response.Write("error# invalid session");
            }
        }
    }
}
