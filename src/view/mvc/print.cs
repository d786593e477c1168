/*
 * Renders a printable HTML page for either a workflow form or a catalogue item, using the
 * catalogue, workflow and user objects held in session state. If the session has no catalogue it
 * tries Global.colloaLogin first. It then writes the session form head, a print stylesheet, the
 * body and the session form foot, in that order. A failure while building the body is written
 * through the application error template, so the head and foot are still sent.
 */
namespace view.mvc
{
    public class print: System.Web.IHttpHandler, System.Web.SessionState.IReadOnlySessionState
    {
        public void ProcessRequest(System.Web.HttpContext context)
        {
            comvcLib.Icolloa_catalogue catalogue = (comvcLib.Icolloa_catalogue)context.Session["catalogue"];
            // If colloaLogin returns false, the handler returns without writing any of the page.
            if(catalogue == null)
            {
                if(Global.colloaLogin(context.Application, context.Session, context.Request, context.Response))
                {
                    catalogue = (comvcLib.Icolloa_catalogue)context.Session["catalogue"];
                }
                else return;
            }
            context.Response.Expires = (int)context.Application["system.ui.expires"];
            context.Response.Buffer = true;
            // For phone views, both quoting styles of the viewport meta tag are renamed so
            // browsers ignore them. In either branch, [!name] is replaced with the name query
            // value, URL-decoded and then HTML-encoded.
            if(catalogue.viewType.IndexOf("viewPhone") >= 0)
            {
                context.Response.Write(((string)context.Session["system.form.head"]).Replace("<meta name=\"viewport\" ", "<meta name='viewport-disable' ").Replace("<meta name='viewport' ", "<meta name='viewport-disable' ").Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));
            }
            else context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));
            context.Response.Write(@"<link href='../pad/print.css' type='text/css' rel='stylesheet'>");
            try
            {
                if(context.Request.QueryString["context"] != null)
                {
                    comvcLib.Icolloa_workflow inputWorkflow = (comvcLib.Icolloa_workflow)context.Session["workflow"];
                    // onInput fills these by ref, starting from missing values (notice from null),
                    // but only form is written out. The appended script disables every INPUT so
                    // the printed form cannot be edited.
                    object form = System.Type.Missing;
                    object notice = null;
                    object actions = System.Reflection.Missing.Value;
                    object actionNames = System.Reflection.Missing.Value;
                    object script = System.Reflection.Missing.Value;

                    inputWorkflow.onInput(System.Convert.ToInt32(context.Request.QueryString["context"]), ref notice, ref form, ref actions, ref actionNames, ref script);
                    context.Response.Write(form + @"<script language=javaScript>var ecPrint=document.getElementsByTagName('INPUT');for(var iPrint=0;iPrint<ecPrint.length;iPrint++) ecPrint[iPrint].disabled=true;</script>");
                    inputWorkflow = null;
                }
                else
                {
                    // Convert.ToInt32 turns an absent catalogue parameter into 0, so a missing
                    // value takes the zero branch. In that branch the objects parameter is
                    // decrypted with the session utility before being passed to getItem.
                    int nCatalogueId = System.Convert.ToInt32(context.Request.QueryString["catalogue"]);
                    if(nCatalogueId == 0)
                    {
                        colloaLib.Icolloa_session session = (colloaLib.Icolloa_session)context.Session["colloa"];
                        cosvrLib.Icolloa_utility utility = (cosvrLib.Icolloa_utility)session["utility"];
                        context.Response.Write(catalogue.getItem(nCatalogueId, utility.decrypt(context.Request.QueryString["objects"], 1), context.Request.QueryString + "&_print=1"));
                        utility = null;
                        session = null;
                    }
                    else
                    {
                        couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
                        // A nonzero catalogue id needs a positive result from checkRightObject on
                        // "catalogueX", otherwise the error template is filled with "no right".
                        // The full query string plus "&_print=1" goes to getItem.
                        if(user.checkRightObject("catalogueX", nCatalogueId, 0) > 0) context.Response.Write(catalogue.getItem(nCatalogueId, context.Request.QueryString["objects"], context.Request.QueryString + "&_print=1"));
                        else context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", "no right"));
                        user = null;
                    }
                }
            }
            catch(System.Exception eError)
            {
                context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", eError.Message));
            }
            // Outside phone views, the print dialog opens at once, and 5000 ms later the user is
            // asked whether to close the window.
            if(catalogue.viewType.IndexOf("viewPhone") < 0) context.Response.Write(@"<script language=javaScript>window.print();setTimeout(""if(confirm(translate['closeAfterPrint'])) windowClose();"",5000);</script>");
            context.Response.Write(context.Session["system.form.foot"]);
            catalogue = null;
            return;
        }

        public bool IsReusable
        {
            // The handler keeps no fields, so one instance can serve every request.
            get { return true; }
        }
    }
}
