using System.Web;
using System.Web.SessionState;

namespace view.mvc
{
    public partial class formToSelectResponsor : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {

        /// <summary>
        /// ASP.NET may reuse this instance across requests; keep no per-request state in fields.
        /// </summary>
        public bool IsReusable { get { return true; } }
    }
}
