/*
 * Takes one file posted from the CKEditor upload dialog, checks the caller's session and,
 * optionally, the file's MIME type, then saves it under a year\month folder with a GUID name. When
 * the CKEditorFuncNum query value is present, every reply is a script that calls
 * parent.CKEDITOR.tools.callFunction, passing either the file URL or an empty string. Without that
 * value, errors come back as plain text.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using colloaLib;

namespace view.mvc
{
    public class ckeUpload : IHttpHandler, IReadOnlySessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            Icolloa_session session = (Icolloa_session)context.Session["colloa"];
            // A missing colloa session object, or an sid of zero or less, ends the request before
            // any file is read.
            if (session == null || session.sid <= 0)
            {
                context.Response.Write("error# invalid session");
                return;
            }
            session = null;

            HttpFileCollection files = HttpContext.Current.Request.Files;
            // Only exactly one file is handled. A request with zero or several files gets an empty
            // response.
            if (files.Count == 1)
            {
                HttpPostedFile file = files[0];
                String filename = System.IO.Path.GetFileName(file.FileName);
                // GetFileName drops any client-side folder part. An empty name skips all further
                // work silently.
                if (filename != "")
                {
                    String ckEditorFunNum = context.Request.QueryString["CKEditorFuncNum"];
                    String ckType = context.Request.QueryString["type"];
                    // This is a substring test: type "image" accepts "image/png". With no type
                    // parameter, any content type is allowed.
                    if (ckType != null && file.ContentType.IndexOf(ckType) < 0)
                    {
                        if (ckEditorFunNum != null)
                        {
                            context.Response.Write("<script language=javaScript>alert('invalid type');parent.CKEDITOR.tools.callFunction(" + HttpUtility.JavaScriptStringEncode(ckEditorFunNum, true) + ",'','');</script>");
                        }
                        else
                        {
                            context.Response.Write("invalid type");
                        }
                    }
                    else
                    {
                        //SYSTEM FILE PATH
                        String path = (String)context.Application["system.files.path"];
                        // The month is not zero-padded, so March 2024 gives "2024\3\". The folder
                        // is appended directly, so system.files.path must end with a separator.
                        String dateFolder = DateTime.Now.Year + @"\" + DateTime.Now.Month + @"\";
                        if (!Directory.Exists(path + dateFolder))
                        {
                            Directory.CreateDirectory(path + dateFolder);
                        }
                        String fileNameExt = System.IO.Path.GetExtension(filename);
                        // Only the extension is kept, so files with the same name don't collide.
                        // The original name travels in the returned URL.
                        String newfilename = Guid.NewGuid() + fileNameExt;
                        try
                        {
                            file.SaveAs(path + dateFolder + newfilename);

                            // Without a function number, a successful save writes nothing.
                            if (ckEditorFunNum != null)
                            {
                                // The file parameter holds the stored relative path, e.g.
                                // "2024\3\<guid>.png", for the ../mvc/file endpoint.
                                String fileUrl = "../mvc/file?name=" + context.Server.UrlEncode(filename) + "&contentType=" + context.Server.UrlEncode(file.ContentType) + "&file=" + context.Server.UrlEncode(dateFolder + newfilename);
                                context.Response.Write("<script language=javaScript>parent.CKEDITOR.tools.callFunction(" + HttpUtility.JavaScriptStringEncode(ckEditorFunNum, true) + ",'" + HttpUtility.JavaScriptStringEncode(fileUrl) + "','');</script>");
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ckEditorFunNum != null)
                            {
                                context.Response.Write("<script language=javaScript>alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');parent.CKEDITOR.tools.callFunction(" + HttpUtility.JavaScriptStringEncode(ckEditorFunNum, true) + ",'','');</script>");
                            }
                            else
                            {
                                context.Response.Write(ex.Message);
                            }
                        }
                    }
                }
                file = null;
            }
            files = null;
        }
        /// <summary>
        /// The handler has no fields, so one instance can serve many requests.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }
    }
}
