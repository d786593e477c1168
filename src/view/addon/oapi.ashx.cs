/*
 * Runs a server-side script chosen by the requested handler's file name and writes its result as
 * plain text. The request body is URL-decoded into the "active.form" entry of a session object
 * held in Application state, where the script can read it. When the query string has net.ssid, the
 * prepared script object is cached in Application state per script name and reused. Otherwise it
 * is taken from that session and given its code from the utility object. Any exception writes only
 * its message.
 */
using System;
using System.Web;
using System.Web.SessionState;
using colloaLib;
using comvcLib;
using cosvrLib;

namespace view.addon
{
    public class oapi : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.Expires=-1;
            context.Response.ContentType = "text/plain";

            Icolloa_session session = (Icolloa_session)context.Application["colloaSession"];
            int size = (int)context.Request.InputStream.Length;

            try {
                if(size>0) {
                    byte[] data = new byte[size];
                    context.Request.InputStream.Read(data,0,size);

                    session["active.form"] = context.Server.UrlDecode(System.Text.Encoding.Default.GetString(data));
                }else {
                    session["active.form"] = "";
                }

                String scriptName = context.Request.Path;
                // Keeps the last path segment without ".ashx", e.g. "/view/addon/report.ashx"
                // gives "report".
                scriptName = scriptName.Substring(scriptName.LastIndexOf("/")+1).Replace(".ashx","");

                Icolloa_script script = null; 
                if(context.Request.QueryString["net.ssid"]!=null) { 
                    script = (Icolloa_script)context.Application["colloaScript.oapi."+scriptName];
                }

                if(script==null) {
                    script = session["script"];
                    Icolloa_utility utility = session["utility"];

                    // Wraps the utility text stored under "scriptX.oapi.<name>" in a function
                    // named scriptX_oapi_<name>, which the eval below calls with the raw query
                    // string.
                    script.addCode("function scriptX_oapi_"+scriptName+"(){\n"+utility["scriptX.oapi."+scriptName]+"\n}");
                    utility = null;

                    if(context.Request.QueryString["net.ssid"]!=null) {
                        context.Application["colloaScript.oapi."+scriptName] = script;
                    }
                }

                context.Response.Write(script.eval("scriptX_oapi_"+scriptName+"();",context.Request.QueryString.ToString()));
                script = null;
            }catch(Exception ex) {
                context.Response.Write(ex.Message);
            }

            // Only a non-empty body is cleared here; an empty body already set "" above.
            if(size>0) {
                session["active.form"]="";
            }

            session = null;
        }

        public bool IsReusable {
            get {
                return false;
            }
        }
    }
}
