/*
 * Accepts one file from a CKEditor upload request, but only when the session holds a "colloa"
 * object with a positive sid. It saves the file under a year\month folder below the application's
 * "system.files.path" root, using a new GUID name that keeps the original extension. When
 * CKEditorFuncNum is in the query string, the reply is a script that calls
 * parent.CKEDITOR.tools.callFunction with a file.aspx link. Otherwise the reply is plain text, and
 * only when an error occurs.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.IO;

namespace view.view
{
    public partial class ckeUpload : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            colloaLib.Icolloa_session colloa = (colloaLib.Icolloa_session)Session["colloa"];
            if (colloa == null || colloa.sid <= 0)
            {
                Response.Write("error# invalid session");
                return;
            }
            colloa = null;

            HttpFileCollection uploadFiles = HttpContext.Current.Request.Files;
            // Only exactly one posted file is handled; zero or several files produce an empty
            // response.
            if (uploadFiles.Count == 1)
            {
                HttpPostedFile postedFile = uploadFiles[0];
                // GetFileName drops any client-side directory part, and an empty result writes
                // nothing.
                string filename = Path.GetFileName(postedFile.FileName);
                if (filename != "")
                {
                    string sCKEditorFuncNum = Request.QueryString["CKEditorFuncNum"];
                    // Passing true makes JavaScriptStringEncode wrap the value in double quotes,
                    // so it enters the callFunction call as a quoted string literal.
                    string sFuncNumLiteral = sCKEditorFuncNum != null ? HttpUtility.JavaScriptStringEncode(sCKEditorFuncNum, true) : null;
                    string type = Request.QueryString["type"];
                    // This is a substring test on the content type the client reports; type=image
                    // accepts "image/png".
                    if (type != null && postedFile.ContentType.IndexOf(type) < 0)
                    {
                        if (sCKEditorFuncNum != null)
                            Response.Write("<script language=javaScript>alert('invalid type');parent.CKEDITOR.tools.callFunction(" + sFuncNumLiteral + ",'','');</script>");
                        else
                            Response.Write("invalid type");
                    }
                    else
                    {
                        string sFileUploadPath = (string)Application["system.files.path"];
                        // The month is not zero-padded, so month 3 gives the folder "3\" under the
                        // year.
                        string sPath = DateTime.Now.Year.ToString() + "\\" + DateTime.Now.Month.ToString() + "\\";
                        if (!Directory.Exists(sFileUploadPath + sPath))
                            Directory.CreateDirectory(sFileUploadPath + sPath);
                        string extension = Path.GetExtension(filename);
                        // A GUID name keeps two uploads with the same original name from
                        // overwriting each other.
                        string stocked_name = Guid.NewGuid() + extension;
                        try
                        {
                            postedFile.SaveAs(sFileUploadPath + sPath + stocked_name);
                            // The link carries the original name, the content type and the
                            // relative stored path; this relative path, not the disk path, is what
                            // file.aspx receives.
                            if (sCKEditorFuncNum != null)
                                Response.Write("<script language=javaScript>parent.CKEDITOR.tools.callFunction(" + sFuncNumLiteral + ",'" + HttpUtility.JavaScriptStringEncode("../view/file.aspx?name=" + Server.UrlEncode(filename) + "&contentType=" + Server.UrlEncode(postedFile.ContentType) + "&file=" + Server.UrlEncode(sPath + stocked_name)) + "','');</script>");
                        }
                        catch (Exception ex)
                        {
                            // When saving fails, the editor receives an alert and an empty URL.
                            if (sCKEditorFuncNum != null)
                                Response.Write("<script language=javaScript>alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');parent.CKEDITOR.tools.callFunction(" + sFuncNumLiteral + ",'','');</script>");
                            else
                                Response.Write(ex.Message);
                        }
                    }
                }
                postedFile = null;
            }
            uploadFiles = null;
        }
    }
}
