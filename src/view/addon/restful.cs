/*
 * Serves script packages over HTTP: "package" and the HTTP method pick a function that an
 * Icolloa_service evaluates. Its arguments are the quoted "params" value and, for POST and PUT,
 * the parsed JSON body. A token cached in application state gates each call, and a matching caller
 * and secret can fetch it. Failures are answered as an object with code 0 and the exception
 * message.
 */
namespace view.addon {
	using System;
	using System.Web;
	using System.Text;
	using System.Text.RegularExpressions;
	using colloaLib;
	using cosvrLib;
	using comsLib;
	using Newtonsoft.Json;

	public class restful : IHttpHandler {
		public void ProcessRequest(HttpContext context)  {
			context.Response.Expires = -1;
			context.Response.ContentType = "text/plain";
			
			try {
				string resource = context.Request.QueryString["package"];
				if (resource == null)
					throw new Exception("invalid url or search string");
				// Only word characters, dots, slashes and hyphens pass, because the name is later
				// turned into a script identifier by mapping ".", "/" and "-" to "_".
				if (!Regex.IsMatch(resource, @"^[\w./-]+$"))
					throw new Exception("invalid url or search string");

				string method = context.Request.HttpMethod;
				string paramters = context.Request.QueryString["params"];
				if (paramters != null)
					paramters = "\"" + context.Server.UrlDecode(paramters).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
				else
					paramters = "\"\"";
				
				switch (method) {
					case "GET" :
						break;
					case "POST" : //创建
						// This is a substring match, so "application/json; charset=utf-8" is
						// accepted.
						if (context.Request.ContentType.IndexOf("application/json") < 0)
							throw new Exception("content type of application/json required");
							
						int iPostDataLength = (int)context.Request.InputStream.Length;
						if (iPostDataLength <= 0)
							throw new Exception("not allowed of empty data");
						byte[] aPostData = new byte[iPostDataLength];
						context.Request.InputStream.Read(aPostData, 0, iPostDataLength);
						// The whole body is decoded with the server default code page,
						// URL-decoded, then passed as a JSON-escaped string to JSON.parse, so the
						// script receives (params, object).
						paramters += ", JSON.parse(" + JsonConvert.ToString(context.Server.UrlDecode(Encoding.Default.GetString(aPostData))) + ")";
						break;
					case "PUT" : //更新
						// An absent or empty params both become the two-quote literal set above,
						// so either is refused for PUT and DELETE.
						if (paramters == "\"\"")
							throw new Exception("resource not specified");
						
						if (context.Request.ContentType.IndexOf("application/json") < 0)
							throw new Exception("content type of application/json required");
							
						int iPutDataLength = (int)context.Request.InputStream.Length;
						if (iPutDataLength <= 0)
							throw new Exception("not allowed of empty data");
						byte[] aPutData = new byte[iPutDataLength];
						context.Request.InputStream.Read(aPutData, 0, iPutDataLength);
						paramters += ", JSON.parse(" + JsonConvert.ToString(context.Server.UrlDecode(Encoding.Default.GetString(aPutData))) + ")";
						break;
					case "DELETE" : //删除
						if (paramters == "\"\"")
							throw new Exception("resource not specified");
						break;
					default :
						throw new Exception("http method not supported");
				}
				
				Icolloa_session session = (Icolloa_session)context.Application["colloaSession"];
				string token = (string)context.Application["api.restful.token"];
				// Token, caller and secret are read once from the utility setting
				// "api.restful.token", a list of name=value pairs ended by a space or "&". They
				// are then cached in application state; with no token= entry, a new GUID serves
				// for the life of the application.
				if (token == null) {
					Icolloa_utility system = (Icolloa_utility)session["utility"];
					string restful = system["api.restful.token"];
					system = null;
					
					token = getParamter(restful, "token=");
					if (token == null) {
						Guid tokenGUID = Guid.NewGuid();
						token = tokenGUID.ToString();
					}
					context.Application["api.restful.token"] = token;
					context.Application["api.restful.caller"] = getParamter(restful, "caller=");
					context.Application["api.restful.secret"] = getParamter(restful, "secret=");
				}
				
				// A wrong token is not an immediate failure: a matching caller and secret receive
				// code 1 with the token as data, which clients then pass on later calls.
				if (context.Request.QueryString["token"] != token) {
					if (context.Request.QueryString["caller"] != null && context.Request.QueryString["secret"] != null
						&& context.Request.QueryString["caller"] == (string)context.Application["api.restful.caller"]
						&& context.Request.QueryString["secret"] == (string)context.Application["api.restful.secret"]) {
						context.Response.Write("{ code : 1, message : \"\", data : \"" + token + "\" }");
						session = null;
						return;
					}
					session = null;
					throw new Exception("invalid token");
				}
				
				Icolloa_service service = (Icolloa_service)session["service"];
				// Example: package "crm/order-list" with GET and params 7 evaluates
				// crm_order_list.GET("7"), with the package name passed as the first argument.
				context.Response.Write(service.eval(resource, resource.Replace(".", "_").Replace("/", "_").Replace("-", "_") + "." + method + "(" + paramters + ")"));
				service = null;
				
				session = null;
				
			}
			catch (Exception ex) {
				context.Response.Write("{ code : 0, message : \"" + ex.Message.Replace("\"", "\\\"") + "\" }");
			}
		}

		/// <summary>
		/// Sharing one instance is possible because the handler keeps no fields; all state lives in
		/// the context and application.
		/// </summary>
		public bool IsReusable {
			get {
				return true;
			}
		}

		/// <summary>
		/// Returns the text after sName up to the first following space or "&amp;", or to the end,
		/// and null when sName is absent. Example: "token=abc&amp;caller=x" with "token=" finds
		/// "&amp;" at 9, giving Substring(6, 3) = "abc". The match is a plain substring, so
		/// "xtoken=" would also match.
		/// </summary>
		private string getParamter(string sParams, string sName) {
			int iName = sName.Length;
			int iNameStart = sParams.IndexOf(sName);
			if (iNameStart >= 0) {
				int iNameEnd1 = sParams.IndexOf(" ", iNameStart);
				int iNameEnd2 = sParams.IndexOf("&", iNameStart);
				if (iNameEnd1 > 0 && iNameEnd2 > 0) {
					if (iNameEnd1 < iNameEnd2) {
						return sParams.Substring(iNameStart + iName, iNameEnd1 - iNameStart - iName);
					}
					return sParams.Substring(iNameStart + iName, iNameEnd2 - iNameStart - iName);
				}
				if (iNameEnd1 > 0) {
					return sParams.Substring(iNameStart + iName, iNameEnd1 - iNameStart - iName);
				}
				if (iNameEnd2 > 0) {
					return sParams.Substring(iNameStart + iName, iNameEnd2 - iNameStart - iName);
				}
				return sParams.Substring(iNameStart + iName);
			}
			return null;			
		}
	}
}
