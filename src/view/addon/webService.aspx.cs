/*
 * Relays a request from the browser to the web server named in the urlRequest query value and
 * writes the remote reply back as UTF-8 text. The target host must appear, comma-delimited, in the
 * application's system.webService.rightX list. When no contentType is given, the caller's session
 * host is appended as client.host and any body is sent form-encoded. A posted form makes the relay
 * a POST; otherwise it is a GET.
 */
using System;

namespace view.addon
{
    public partial class webService : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string urlRequest = Server.UrlDecode(Request.QueryString["urlRequest"]);
            string host = urlRequest.Replace("https://", "").Replace("http://", "");
            int nPos = host.IndexOf("/");
            host = nPos <= 0 ? host : host.Substring(0, nPos);
            // Because host is wrapped in commas, only whole entries match, and the list must begin
            // and end with a comma for its first and last entries to match.
            if(((string)Application["system.webService.rightX"]).IndexOf("," + host + ",") < 0) { Response.Write("error# no right for system.webService on " + Server.HtmlEncode(host)); return; }

            string contentType;
            if (Request.QueryString["contentType"] != null) contentType = Request.QueryString["contentType"];
            else
            {
                contentType = "application/x-www-form-urlencoded";
                string clientIP = (string)Session["host"];
                if (urlRequest.IndexOf("?") > 0) urlRequest += "&client.host=" + clientIP;
                else if (urlRequest.LastIndexOf("/") == urlRequest.Length - 1) urlRequest += "?client.host=" + clientIP;
                else urlRequest += "/?client.host=" + clientIP;
            }
            try
            {
                byte[] result = null;
                System.Net.WebClient client = new System.Net.WebClient();
                if (Request.Form.Count > 0)
                {
                    client.Headers.Add("Content-Type", contentType);
                    // Form-encoded bodies are forwarded as received. Any other content type is
                    // URL-decoded first, so the target gets the raw text.
                    result = client.UploadData(urlRequest, "POST", System.Text.Encoding.UTF8.GetBytes(contentType == "application/x-www-form-urlencoded" ? Request.Form.ToString() : Server.UrlDecode(Request.Form.ToString())));
                }
                else
                {
                    result = client.DownloadData(urlRequest);
                }
                Response.Write(System.Text.Encoding.UTF8.GetString(result));
                client = null;
            }
            catch (System.Exception error) { Response.Write("error# " + Server.HtmlEncode(urlRequest + " : " + error.Message)); }
        }
    }
}
