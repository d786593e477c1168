using System;

namespace view.view
{
    /// <summary>
    /// The file page the view pages link to: the same as the mvc handler.
    /// </summary>
    public class @file : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            new global::view.mvc.@file().ProcessRequest(Context);
        }
    }
}
