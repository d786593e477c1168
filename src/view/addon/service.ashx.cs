/*
 * Checks that the session holds a logged-in "colloa" object and takes its "service" entry as the
 * evaluator. It then reads a package name, a method name and optional params from the request:
 * from a loosely parsed JSON body when the content type contains application/json, from form
 * fields when it contains application/x-www-form-urlencoded, and from the query string otherwise.
 * Both names pass checkName before they are used. A call string is built from them and the result
 * of the evaluator's eval is written as plain text. Any exception becomes a single line starting
 * "error# [ service ]".
 */
using System;
using System.Web;
using System.Web.SessionState;
using comsLib;
using comvcLib;

namespace view.addon
{
    /// <summary>
    /// IReadOnlySessionState lets the handler read the session without taking the session's write
    /// lock for the request.
    /// </summary>
    public class service : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            // An expiry of -1 marks the response as already expired, so browsers do not reuse a
            // cached result for a repeated call.
            context.Response.Expires = -1;
            context.Response.ContentType = "text/plain";

			try
			{
                // A missing session object and a sid of zero or less are both treated as not
                // logged in, and both end in the catch block's error line.
                colloaLib.Icolloa_session colloaSession = (colloaLib.Icolloa_session)context.Session["colloa"];
                if (colloaSession == null || colloaSession.sid <= 0)
                {
                    throw new Exception("invalid session or invalid token");
                }
                
                Icolloa_service colloasrv = (Icolloa_service)colloaSession["service"];
                
                string contentType = context.Request.ContentType;
                
                string package = "";
                string method = "";
                string jsonObj = "";
                // The content type is matched as a substring, so a header such as
                // application/json; charset=utf-8 still takes this branch.
                if (contentType.IndexOf("application/json") >= 0)
                {
                    // A JSON request with an empty body writes nothing at all: no call is made and
                    // no error is reported.
                    int bodyLen = (int)context.Request.InputStream.Length;
                    if (bodyLen > 0)
                    {
                        byte[] buff = new byte[bodyLen];
                        context.Request.InputStream.Read(buff, 0, bodyLen);
                        // The bytes are decoded with the platform's default code page, and the
                        // whole text is then URL-decoded, so %xx sequences and plus signs in the
                        // JSON become characters before the search below.
                        string postData = context.Server.UrlDecode(System.Text.Encoding.Default.GetString(buff));

                        int pos;
                        // The body is not parsed as JSON. Each value is found by text search: the
                        // key word, the next colon after it, then the first quote after that
                        // colon. For {"package":"a.b","method":"run"} the colon after the key is
                        // found, and the next double quote opens a.b.
                        pos = postData.IndexOf("package");
                        if (pos < 0)
                        {
                            throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                        }
                        pos = postData.IndexOf(":", pos);
                        if (pos < 0)
                        {
                            throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                        }

                        int from = postData.IndexOf("\"", pos);
                        int from2 = postData.IndexOf("'", pos);
                        if (from < 0 && from2 < 0)
                        {
                            throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                        }
                        //quote detect: double or single
                        int to;
                        // Whichever quote character comes first after the colon opens the value,
                        // and the same character closes it. For package:'a.b' the single quote
                        // wins, and the value ends at the next single quote, with no escapes
                        // recognised.
                        if (from2 > 0 && (from < 0 || from2 < from))
                        {
                            from = from2;
                            to = postData.IndexOf("'", from + 1);
                        }
                        else
                        {
                            to = postData.IndexOf("\"", from + 1);
                        }
                        // A value with no closing quote is rejected with the same usage message as
                        // a missing key.
                        if (to < 0)
                        {
                            throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                        }

                        package = postData.Substring(from + 1, to - from - 1);

                        // The method key is searched from the start of the body again, not from
                        // the end of the package value.
                        pos = postData.IndexOf("method");
                        if (pos < 0)
                        {
                            throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                        }
                        pos = postData.IndexOf(":", pos);
                        if (pos < 0)
                        {
                            throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                        }

                        from = postData.IndexOf("\"", pos);
                        from2 = postData.IndexOf("'", pos);
                        if (from < 0 && from2 < 0)
                        {
                            throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                        }
                        //quote detect: double or single
                        if (from2 > 0 && (from < 0 || from2 < from))
                        {
                            from = from2;
                            to = postData.IndexOf("'", from + 1);
                        }
                        else
                        {
                            to = postData.IndexOf("\"", from + 1);
                        }
                        if (to < 0)
                        {
                            throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                        }

                        method = postData.Substring(from + 1, to - from - 1);
                        // Both names are validated only after both have been extracted, and before
                        // either is put into a call string.
                        checkName(package);
                        checkName(method);

                        // params is optional. When it is not found, the method is called with an
                        // empty argument list.
                        pos = postData.IndexOf("params");
                        if (pos > 0)
                        {
                            pos = postData.IndexOf(":", pos);
                            if (pos < 0)
                            {
                                throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                            }

                            from = postData.IndexOf("\"", pos);
                            from2 = postData.IndexOf("'", pos);
                            if (from < 0 && from2 < 0)
                            {
                                throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                            }
                            //quote detect: double or single
                            if (from2 > 0 && (from < 0 || from2 < from))
                            {
                                from = from2;
                                to = postData.IndexOf("'", from + 1);
                                // A closing quote preceded by a backslash is skipped. In 'a\'b'
                                // the first candidate closing quote follows a backslash, so the
                                // search moves on to the quote after b.
                                while (to > 0 && postData.Substring(to - 1, 1) == "\\")
                                {
                                    //escape character detect
                                    to = postData.IndexOf("'", to + 1);
                                }
                                if (to < 0)
                                {
                                    throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                                }

                                // The escaped quotes kept inside the value are unescaped, so a\'b
                                // becomes a'b.
                                jsonObj = postData.Substring(from + 1, to - from - 1).Replace("\\'", "'");
                            }
                            else
                            {
                                to = postData.IndexOf("\"", from + 1);
                                while (to > 0 && postData.Substring(to - 1, 1) == "\\")
                                {
                                    //escape character detect
                                    to = postData.IndexOf("\"", to + 1);
                                }
                                if (to < 0)
                                {
                                    throw new Exception("{ package:\"...\", method:\"...\", params:\"...\" } required to post");
                                }

                                // Same as the single-quote case: \" inside the value becomes ".
                                jsonObj = postData.Substring(from + 1, to - from - 1).Replace("\\\"", "\"");
                            }

                            // JsonConvert.ToString turns the params text into a quoted, escaped
                            // string literal, and JSON.parse rebuilds the object inside the call.
                            // The object name is the package with '.', '/' and '-' changed to '_'.
                            // For example, package a.b-c, method run and params {"n":1} give
                            // a_b_c.run(JSON.parse("{\"n\":1}")). The package name is also passed
                            // to eval as its first argument.
                            context.Response.Write(colloasrv.eval(package, package.Replace(".", "_").Replace("/", "_").Replace("-", "_") + "." + method + "(JSON.parse(" + Newtonsoft.Json.JsonConvert.ToString(jsonObj) + "))"));
                        }
                        else
                        {
                            context.Response.Write(colloasrv.eval(package, package.Replace(".", "_").Replace("/", "_").Replace("-", "_") + "." + method + "()"));
                        }
                    }
                }
                else if (contentType.IndexOf("application/x-www-form-urlencoded") >= 0)
                {
                    package = context.Request.Form["package"];
                    // Form["package"] is null only when the field is absent. An empty value gets
                    // past this check, and it also passes checkName because it has no characters.
                    if(package == null)
                    {
                        throw new Exception("package=...&method=...&params=... required to post");
                    }

                    method = context.Request.Form["method"];
                    if(method == null)
                    {
                        throw new Exception("package=...&method=...&params=... required to post");
                    }
                    checkName(package);
                    checkName(method);

                    string par = context.Request.Form["params"];
                    if (par != null)
                    {
                        // ASP.NET has already decoded form values, so this is a second URL decode.
                        // After it, backslashes are doubled before double quotes are escaped, so
                        // the added escape backslashes are not doubled. For example, a"b\c becomes
                        // a\"b\\c inside the quoted argument.
                        par = context.Server.UrlDecode(par).Replace("\\", "\\\\").Replace("\"", "\\\"");

                        // Unlike the JSON branch, params reaches the method as a plain string
                        // argument and is not parsed into an object.
                        context.Response.Write(colloasrv.eval(package, package.Replace(".", "_").Replace("/", "_").Replace("-", "_") + "." + method + "(\"" + par + "\")"));
                    }
                    else
                    {
                        context.Response.Write(colloasrv.eval(package, package.Replace(".", "_").Replace("/", "_").Replace("-", "_") + "." + method + "()"));
                    }
                }
                else
                {
                    package = context.Request.QueryString["package"];
                    // This branch handles any other content type, including a request with none,
                    // and applies the same field rules as the form branch to the query string.
                    if(package == null)
                    {
                        throw new Exception("package=...&method=...&params=... required");
                    }

                    method = context.Request.QueryString["method"];
                    if(method == null)
                    {
                        throw new Exception("package=...&method=...&params=... required");
                    }
                    checkName(package);
                    checkName(method);

                    string par = context.Request.QueryString["params"];
                    if (par != null)
                    {
                        // Query values are also decoded once already, so %2541 in the URL becomes
                        // %41 and then A after this second decode.
                        par = context.Server.UrlDecode(par).Replace("\\", "\\\\").Replace("\"", "\\\"");

                        context.Response.Write(colloasrv.eval(package, package.Replace(".", "_").Replace("/", "_").Replace("-", "_") + "." + method + "(\"" + par + "\")"));
                    }
                    else
                    {
                        context.Response.Write(colloasrv.eval(package, package.Replace(".", "_").Replace("/", "_").Replace("-", "_") + "." + method + "()"));
                    }
                }

                colloasrv = null;
                colloaSession = null;
            }
            catch (Exception ex)
            {
                // Every failure, including the usage errors and rejected names, is written as text
                // without changing the HTTP status code.
                context.Response.Write("error# [ service ] " + ex.Message);
            }
        }

        /// <summary>
        /// Allows only letters, digits, '_', '.', '/' and '-'. char.IsLetterOrDigit also accepts
        /// non-ASCII letters and digits, and an empty name passes.
        /// </summary>
        private static void checkName(string name)
        {
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '.' && c != '/' && c != '-')
                {
                    throw new Exception("invalid package or method name");
                }
            }
        }

        /// <summary>
        /// The class has no instance fields, so ASP.NET can reuse one instance for many requests
        /// without sharing per-request state.
        /// </summary>
        public bool IsReusable {
            get {
                return true;
            }
        }
    }
}
