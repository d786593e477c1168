/*
 * Handles a request by passing the application-wide colloaApplication object to validate on a new
 * global::view.invoke instance. The handler holds no state of its own.
 */
using System.Data.Odbc;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.SessionState;
using couserLib;
using colloaLib;
using codataLib;
using cosvrLib;
using comvcLib;
using Newtonsoft.Json;
using ADODB;

namespace view.mvc
{
    public partial class invoke : IHttpHandler, IReadOnlySessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            new global::view.invoke().validate((Icolloa_application)context.Application["colloaApplication"]);
        }

        public bool IsReusable
        {
            get
            {
                return true;
            }
        }
    }
}
