/*
 * Shows one page of message history from the session's messaging object as a standalone popup
 * page. Output sits between the session's form head and foot templates, and the HTML-encoded name
 * fills the head's placeholder and the caption. getHistory is asked for the requested sid and page
 * and hands back the page count by reference, which feeds the client-side pager. Escape closes the
 * window.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using cosvrLib;

namespace view.view
{
    public class imHistory : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Icolloa_im im = (Icolloa_im)Session["im"];
            if (im == null)
            {
                Response.Write(Application["system.ui.invalidSession"]);	
                return;
            }
            
            Response.Write(((string)Session["system.form.head"]).Replace("[!name]", Server.HtmlEncode(Request.QueryString["name"])));
            try
            {
                // Starts at 1 and is passed by reference, so whatever getHistory leaves in it is
                // what cataloguePages2 receives below.
                int nPages = 1;
                
                Response.Write("<div class=tagCaption>" + Server.HtmlEncode(Request.QueryString["name"]) + "</div><hr size=1>");
                
                // Without a page parameter page 0 is requested; a non-numeric sid or page makes
                // Convert.ToInt32 throw, and only the exception message is written in place of the
                // history.
                if (Request.QueryString["page"] == null)
                    Response.Write(im.getHistory(0, 0, Convert.ToInt32(Request.QueryString["sid"]), 0, ref nPages));
                else
                    Response.Write(im.getHistory(0, 0, Convert.ToInt32(Request.QueryString["sid"]), Convert.ToInt32(Request.QueryString["page"]), ref nPages));
                
                Response.Write("<hr size=1><div><script language=javaScript>cataloguePages2(" + nPages + ",1);</script></div>");
            }
            catch (Exception error)
            {
                Response.Write(error.Message);
            }
            
            // The key handler reads window.event where it exists and evt.which otherwise; key code
            // 27 is Escape.
            Response.Write("<script language=javaScript>document.onkeyup=function(evt){if(window.event){if(event.keyCode==27) window.close();}else{if(evt.which==27) window.close();}}</script>");
            
            Response.Write(Session["system.form.foot"]);
        }
    }
}
