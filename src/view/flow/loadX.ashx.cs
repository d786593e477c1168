/*
 * Answers an XML request from session and database state, and needs a workflow object in session
 * before it does anything else. The query keys sid, flowXWithObject, context and flowX are checked
 * in that order, and only the first one present is handled. Every key except context has its
 * numeric parts checked by isId before they are put into SQL text.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using comvcLib;
using codataLib;
using ADODB;

namespace view.flow
{
  /// <summary>
  /// loadX 的摘要说明
  /// </summary>
  public class loadX : IHttpHandler, IReadOnlySessionState
  {

    public void ProcessRequest(HttpContext context)
    {
      context.Response.ContentType = "text/xml";
      // A value of -1 marks the response as already expired, so clients fetch it fresh on every
      // request.
      context.Response.Expires = -1;
      Icolloa_workflow pWorkflow = (Icolloa_workflow)context.Session["workflow"];
      if (pWorkflow == null)
        { context.Response.Write("error# invalid session"); return; }
      //1. 读workflowX.flowX(只读屏幕解析后的界面信息)
      string   msg      = context.Request.QueryString["sid"];
      if (msg != null)
      {
        if (!isId(msg)) { context.Response.Write("error# invalid request"); return; }
        Icolloa_catalogue pCatalogue   = (Icolloa_catalogue)context.Session["catalogue"];
        Icolloa_dbs       pDbs    = (Icolloa_dbs)context.Application["colloaDbs"];
        // The column name comes from the catalogue's viewType with viewStandard or viewPhone
        // replaced by flowX, so both view types read the same column.
        context.Response.Write(pDbs.executeScalar("select " + pCatalogue.viewType.Replace("viewStandard","flowX").Replace("viewPhone","flowX") + " from workflowX where sid=" + msg));
        pDbs = null; pCatalogue = null; return;
      }
      //2. 读settingX.flowX(带上下文(数据)的表单信息,比如在form子模版调用时带上父模版flowX来使用,可减少一次数据库交互)
      msg       = context.Request.QueryString["flowXWithObject"]; //settingX.sid, modelloSid(,historyTaskXsid)
      if (msg != null)
      {
        string[]          ids   = msg.Split(',');
        if (ids.Length < 2 || !isId(ids[0]) || !isId(ids[1]) || (ids.Length > 2 && !isId(ids[2])))
          { context.Response.Write("error# invalid request"); return; }
        Icolloa_dbs       pDbs    = (Icolloa_dbs)context.Application["colloaDbs"];
        msg = pDbs.executeScalar("select valueMemo from settingX where sid=" + ids[0]);
        // The text is split at its last closing tag so that a Form element can be inserted just
        // before it; for "<a><b/></a>", pos is 7 and last is "</a>".
        int pos = msg.LastIndexOf("</"); string last = msg.Substring(pos);
        msg = msg.Substring(0, pos) + "<Form history=\"begin0," +
        pDbs.getList("select flowProcX from messageX where stype<>-1 and psid=" + (ids.Length > 2 ? ids[2] : pDbs.executeScalar("select max(psid) from messageX where modelloSid=" + ids[1])) + " and modelloSid=" + ids[1], "", ",");  //append task history info
        Recordset _rs = pDbs.executeReader("select statusX,procX from taskX where sid=" + ids[1]);
        // ids[1] is used here as a taskX sid, and procX is added both to the history list and as
        // the proc attribute.
        if (!_rs.EOF)
        { msg += _rs.Fields[1].Value + ",\" status=\"" + _rs.Fields[0].Value + "\" proc=\"" + _rs.Fields[1].Value + "\" />"; }
        else
        { msg += "\" status=\"\" proc=\"\" />"; }
        msg += last;   _rs.Close(); _rs = null;
        pDbs = null;   context.Response.Write(msg); return;
      }
      msg       = context.Request.QueryString["context"]; //inputProc调用setAppClientContext
      if (msg != null)
      { object name = System.Type.Missing, value = System.Type.Missing, setting = System.Type.Missing, display = System.Type.Missing, fragment = System.Type.Missing;
        // Only value is written back; the other ref arguments start as Type.Missing.
        pWorkflow.onInput(Convert.ToInt32(msg), ref name, ref value, ref setting, ref display, ref fragment);
        context.Response.Write(value);  return;
      }
      msg       = context.Request.QueryString["flowX"]; //非表单,木turn各flowX(包括层叠)
      if (msg != null)
      { if (!isId(msg)) { context.Response.Write("error# invalid request"); return; }
        Icolloa_dbs pDbs    = (Icolloa_dbs)context.Application["colloaDbs"];
        context.Response.Write(pDbs.executeScalar("select valueMemo from settingX where sid=" + msg));
        pDbs = null; return;
      }
      context.Response.Write("error# invalid request");
    }

    private static bool isId(string s)
    {
      long n;
      // Any text that parses as a 64-bit integer passes, including a leading sign.
      return long.TryParse(s, out n);
    }

    public bool IsReusable {
      get {
          // The handler keeps no fields, so a single instance can serve many requests.
          return true;
      }
    }
  }
}
