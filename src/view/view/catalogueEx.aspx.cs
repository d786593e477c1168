namespace view.view
{
    using codataLib;
    using comvcLib;
    using couserLib;
    using System;
    using System.Web;
    using System.Web.UI;

    public class catalogueEx : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Icolloa_catalogue catalogue = (Icolloa_catalogue) base.Session["catalogue"];
            if (catalogue == null)
            {
                if (Global.colloaLogin(base.Application, base.Session, base.Request, base.Response))
                {
                    catalogue = (Icolloa_catalogue) base.Session["catalogue"];
                }
                else
                {
                    return;
                }
            }
            int key = Convert.ToInt32(base.Request.QueryString["sid"]);
            if (key <= 0)
            {
                base.Response.Write("error# invalid request");
            }
            else
            {
                if (key < 100100)
                {
                    base.Response.Expires = -1;
                }
                else
                {
                    base.Response.Expires = (int) base.Application["system.ui.expires"];
                }
                base.Response.Buffer = true;
                base.Response.Write(((string) base.Session["system.ui.head"]).Replace("[!name]", base.Server.HtmlEncode(base.Server.UrlDecode(base.Request.QueryString["name"]))));
                int num2 = (base.Request.QueryString["ex.sid"] != null) ? Convert.ToInt32(base.Request.QueryString["ex.sid"]) : catalogue.getChildFirst(key, 1);
                if (num2 > 0)
                {
                    Icolloa_user user = (Icolloa_user) base.Session["user"];
                    if (user.checkRightObject("catalogueX", num2, 0) > 0 && user.checkRightObject("catalogueX", key, 0) > 0)
                    {
                        base.Response.Write(base.Session["system.catalogue.head"]);
                        base.Response.Flush();
                        try
                        {
                            this.Response.Write(catalogue.getView2(key, base.Request.QueryString.ToString() + ((base.Request.QueryString["ex.sid"] == null) ? ("&ex.sid=" + num2.ToString() + "&ex.name=" + ((Icolloa_dbs) base.Application["colloaDbs"]).executeScalar("select name from catalogueX where sid=" + num2.ToString())) : ""), (base.Request.QueryString["viewType"] != null) ? base.Request.QueryString["viewType"] : catalogue.viewType, (base.Request.QueryString["pageRows"] != null) ? Convert.ToInt32(base.Request.QueryString["pageRows"]) : catalogue.pageRows));
                        }
                        catch (Exception exception)
                        {
                            base.Response.Write(((string) base.Application["system.ui.error"]).Replace("[!error]", exception.Message));
                        }
                        base.Response.Write(base.Session["system.catalogue.foot"]);
                    }
                    else
                    {
                        base.Response.Write(((string) base.Application["system.ui.error"]).Replace("[!error]", "no right"));
                    }
                    user = null;
                }
                else
                {
                    base.Response.Write(base.Session["system.catalogue.head"]);
                    base.Response.Write(base.Session["system.catalogue.foot"]);
                }
                base.Response.Write(base.Session["system.ui.foot"]);
                catalogue = null;
            }
        }
    }
}
