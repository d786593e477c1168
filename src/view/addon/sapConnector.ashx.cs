/*
 * Calls a remote function on an SAP system through the SAP .NET Connector and writes one of its
 * result tables back as an HTML table, an array of arrays, or an array of objects. The caller's
 * session must hold a "colloa" object with a positive sid. The first such request builds an
 * RfcDestination from a parameter string read through the session's utility object and caches it
 * in Application state, where later requests reuse it. The first query value names the function
 * and the second names the result table, and that function must appear in a comma-delimited rights
 * list held in Application state. GET fills imports from the remaining query values, while POST
 * also maps a JSON body onto scalars, structures and tables and follows the call with a commit in
 * one connector context. Failures are written as text starting with "error# [SAP Connector]", not
 * as an HTTP error status.
 */
using System;
using System.Web;
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using SAP.Middleware.Connector;

namespace view.addon
{
    /// <summary>
    /// Implements IReadOnlySessionState, so it can read session entries without taking the session
    /// write lock. IsReusable returns true, and the class keeps no instance fields, so one instance
    /// can serve many requests.
    /// </summary>
    public class sapConnector : IHttpHandler, System.Web.SessionState.IReadOnlySessionState
    {

        public void ProcessRequest(HttpContext context)
        {
            HttpResponse rsp = context.Response;

            // A value of -1 makes the response already expired, so browsers fetch the result again
            // rather than reuse a cached one.
            rsp.Expires = -1;
            rsp.ContentType = "text/plain";

            colloaLib.Icolloa_session session = (colloaLib.Icolloa_session)context.Session["colloa"];
            if (session == null || session.sid <= 0)
            {
                rsp.Write("error# [SAP Connector] invalid session");
                return;
            }

            // The destination is shared by every request through Application state, so the block
            // below only runs while nothing valid is cached yet.
            RfcDestination rfcDest = (RfcDestination)context.Application["sap.connector.rfcDestination"];
            if (rfcDest == null)
            {
                cosvrLib.Icolloa_utility utility = (cosvrLib.Icolloa_utility)session["utility"];
                string sParams = utility["sap.connector.parameters"];
                utility = null;
                // A parameter string shorter than 50 characters is rejected before any key is
                // parsed.
                if (sParams.Length < 50)
                {
                    rsp.Write("error# [SAP Connector] invalid sap.connector.parameters");
                    return;
                }

                // Each key maps onto one connector setting, for example limit= to MaxPoolSize and
                // timeout= to IdleTimeout. A key that getParamter does not find leaves that
                // setting unset, but a key with an empty value is still added as an empty string.
                RfcConfigParameters parameters = new RfcConfigParameters();
                string sParameter = getParamter(sParams, "name=");
                if (sParameter != null)
                    parameters.Add(RfcConfigParameters.Name, sParameter);
                sParameter = getParamter(sParams, "host=");
                if (sParameter != null)
                    parameters.Add(RfcConfigParameters.AppServerHost, sParameter);
                sParameter = getParamter(sParams, "client=");
                if (sParameter != null)
                    parameters.Add(RfcConfigParameters.Client, sParameter);
                sParameter = getParamter(sParams, "user=");
                if (sParameter != null)
                    parameters.Add(RfcConfigParameters.User, sParameter);
                sParameter = getParamter(sParams, "password=");
                if (sParameter != null)
                    parameters.Add(RfcConfigParameters.Password, sParameter);
                sParameter = getParamter(sParams, "systemNumber=");
                if (sParameter != null)
                    parameters.Add(RfcConfigParameters.SystemNumber, sParameter);
                sParameter = getParamter(sParams, "language=");
                if (sParameter != null)
                    parameters.Add(RfcConfigParameters.Language, sParameter);
                sParameter = getParamter(sParams, "poolSize=");
                if (sParameter != null)
                    parameters.Add(RfcConfigParameters.PoolSize, sParameter);
                sParameter = getParamter(sParams, "limit=");
                if (sParameter != null)
                    parameters.Add(RfcConfigParameters.MaxPoolSize, sParameter);
                sParameter = getParamter(sParams, "timeout=");
                if (sParameter != null)
                    parameters.Add(RfcConfigParameters.IdleTimeout, sParameter);

                // Reading Repository inside the try acts as a probe. The destination is cached
                // only if that access does not throw; otherwise the exception message is returned
                // and nothing is cached.
                rfcDest = RfcDestinationManager.GetDestination(parameters);
                parameters = null;
                try
                {
                    RfcRepository repo = rfcDest.Repository;
                    context.Application["sap.connector.rfcDestination"] = rfcDest;
                }
                catch (Exception ex)
                {
                    rsp.Write("error# [SAP Connector] " + ex.Message);
                    rfcDest = null;
                    return;
                }
            }

            // $REV: 20131108 for Query String
            NameValueCollection qs = context.Request.QueryString;
            // Position 0 of the query string is the function name and position 1 is the name of
            // the table to return. Any further entries are import values, so fewer than two
            // entries cannot form a call.
            if (qs.Count < 2)
            {
                rsp.Write("error# [SAP Connector] invalid request");
                rfcDest = null;
                return;
            }
            // The function name is wrapped in commas so that only whole entries match. For
            // example, the list ",Z_A,Z_B," admits Z_A but not Z_, because ",Z_," does not occur
            // in it.
            if (((string)context.Application["system.sapConnector.rightX"]).IndexOf("," + qs[0] + ",") < 0)
            {
                rsp.Write("error# [SAP Connector] no right for system.sapConnector on " + qs[0]);
                rfcDest = null;
                return;
            }

            if (context.Request.HttpMethod == "GET")
            {

                // $REV: 20131108 for Invoke RfcFunction
                try
                {
                    RfcRepository repo = rfcDest.Repository;
                    IRfcFunction function = repo.CreateFunction(qs[0]);
                    // Entries from index 2 onward are set by key and stop at the first key
                    // containing templateResult or _ajax, so that key and everything after it
                    // never reach the function. For example,
                    // fn=Z_F&tbl=ET&A=1&templateResult=json&B=2 sets only A.
                    for (int i = 2; i < qs.Count; ++i)
                    {
                        if (qs.GetKey(i).IndexOf("templateResult") >= 0 || qs.GetKey(i).IndexOf("_ajax") >= 0)
                        {
                            break;
                        }
                        function.SetValue(qs.GetKey(i), qs[i]);
                    }
                    function.Invoke(rfcDest);
                    IRfcTable tbl = function.GetTable(qs[1]);
                    string sTemplateResult = qs["templateResult"];
                    // When templateResult is absent, GET defaults to html output and POST defaults
                    // to json.
                    rsp.Write(getResultOfTable(sTemplateResult != null ? sTemplateResult : "html", tbl));

                    tbl = null;
                    function = null;
                    repo = null;
                }
                catch (Exception ex)
                {
                    rsp.Write("error# [SAP Connector] " + ex.Message);
                }

            }
            else if (context.Request.HttpMethod == "POST")
            {

                // $REV: 20131108 for Content-type
                if (context.Request.ContentType.IndexOf("application/json") < 0) {
                    rsp.Write("error# [SAP Connector] invalid type of application/json posted");
                    rfcDest = null;
                    return;
                }

                // $REV: 20131108 for body content
                int nLen = (int)context.Request.InputStream.Length;
                // An empty body is rejected with the same message as a wrong content type.
                if (nLen <= 0) {
                    rsp.Write("error# [SAP Connector] invalid type of application/json posted");
                    rfcDest = null;
                    return;
                }
                byte[] inputByteArray = new byte[nLen];
                context.Request.InputStream.Read(inputByteArray, 0, nLen);

                // The bytes are decoded with the system default encoding and then URL-decoded, so
                // a percent-encoded JSON body is accepted. UrlDecode also turns a literal + into a
                // space.
                string body = context.Server.UrlDecode(System.Text.Encoding.Default.GetString(inputByteArray));

                // $REV: 20131108 for Invoke RfcFunction AND Commit dummy BAPI_TRANSACTION_COMMIT
                try
                {
                    // BeginContext here and EndContext in the finally block keep the function call
                    // and the commit after it on one stateful connector session, which the commit
                    // needs in order to apply that call's changes.
                    RfcRepository repo = rfcDest.Repository;

                    // $REV: 20131108 for session resolving
                    RfcSessionManager.BeginContext(rfcDest);

                    IRfcFunction function = repo.CreateFunction(qs[0]);
                    IRfcFunction funcCommit = repo.CreateFunction("BAPI_TRANSACTION_COMMIT");
                    // WAIT set to X asks BAPI_TRANSACTION_COMMIT to commit synchronously. The
                    // commit runs after the main function whatever that function returned.
                    funcCommit.SetValue("WAIT", "X");
                    for (int i = 2; i < qs.Count; ++i) {
                        if (qs.GetKey(i).IndexOf("templateResult") >= 0 || qs.GetKey(i).IndexOf("_ajax") >= 0)
                        {
                            break;
                        }
                        function.SetValue(qs.GetKey(i), qs[i]);
                    }

                    // Each top-level property is applied by its JSON type: an object fills the
                    // structure parameter of that name field by field, an array appends one row
                    // per element, and a primitive sets a scalar. Every value is passed as a
                    // string. For example, {"IS":{"F":1},"IT":[{"A":"x"},{"A":"y"}],"IV":5} sets
                    // IS.F to "1", appends two rows to IT, and sets IV to "5".
                    JObject bodyObject = JObject.Parse(body);
                    foreach (JProperty bodyProperty in bodyObject.Properties())
                    {

                        JToken bodyToken = bodyProperty.Value;
                        if (bodyToken.Type == JTokenType.Object)
                        {
                            IRfcStructure struc = function[bodyProperty.Name].GetStructure();
                            foreach (JToken token in bodyToken)
                            {
                                JProperty property = (JProperty)token;
                                struc.SetValue(property.Name, property.Value.Value<string>());
                            }
                            continue;
                        }

                        if (bodyToken.Type == JTokenType.Array)
                        {
                            IRfcTable tbl = function[bodyProperty.Name].GetTable();
                            foreach (JToken row in bodyToken.Children())
                            {
                                // Each array element must be an object. Its properties fill a new
                                // structure created from the table's line type, which Insert then
                                // appends as a row.
                                IRfcStructure struc = tbl.Metadata.LineType.CreateStructure();
                                foreach (JToken token in row)
                                {
                                    JProperty property = (JProperty)token;
                                    struc.SetValue(property.Name, property.Value.Value<string>());
                                }
                                tbl.Insert(struc);
                            }
                            continue;
                        }

                        // In JTokenType, None, Object, Array, Constructor, Property and Comment
                        // come at or before Comment. This test therefore skips constructors and
                        // passes every primitive kind, including null, as a string.
                        if (bodyToken.Type > JTokenType.Comment)
                        {
                            function.SetValue(bodyProperty.Name, bodyToken.Value<string>());
                        }
                    }

                    function.Invoke(rfcDest);
                    // The commit runs only if the function call did not throw; an exception skips
                    // it and its message is written instead.
                    funcCommit.Invoke(rfcDest);

                    IRfcTable resultTable = function[qs[1]].GetTable();
                    string sTemplateResult = qs["templateResult"];
                    rsp.Write(getResultOfTable(sTemplateResult != null ? sTemplateResult : "json", resultTable));
                    resultTable = null;
                    function = null;
                    repo = null;
                }
                catch (Exception ex)
                {
                    rsp.Write("error# [SAP Connector] " + ex.Message);
                }
                finally
                {
                    RfcSessionManager.EndContext(rfcDest);
                }
            }
            // Clearing the local variable leaves the cached destination in Application state
            // untouched.
            rfcDest = null;
        }

        public bool IsReusable
        {
            get { return true; }
        }

        /// <summary>
        /// Returns the text between the first occurrence of sName and the nearer following space or
        /// ampersand, or up to the end of the string; it returns null when sName is absent. For
        /// example, "host=h1 client=100&amp;user=u" with "client=" finds the key at 8, no later
        /// space and an ampersand at 18, and returns "100". Keys are matched as plain substrings.
        /// </summary>
        private string getParamter(string sParams, string sName) {

            int nNameLen = sName.Length;
            int nPosName = sParams.IndexOf(sName);
            if (nPosName >= 0)
            {
                int nPosSpace = sParams.IndexOf(" ", nPosName);
                int nPosAmp = sParams.IndexOf("&", nPosName);
                
                if (nPosSpace > 0 && nPosAmp > 0)
                {
                    if (nPosSpace < nPosAmp)
                    {
                        return sParams.Substring(nPosName + nNameLen, nPosSpace - nPosName - nNameLen);
                    }
                    else
                    {
                        return sParams.Substring(nPosName + nNameLen, nPosAmp - nPosName - nNameLen);
                    }
                }
                else if (nPosSpace > 0)
                {
                    return sParams.Substring(nPosName + nNameLen, nPosSpace - nPosName - nNameLen);
                }
                else if (nPosAmp > 0)
                {
                    return sParams.Substring(nPosName + nNameLen, nPosAmp - nPosName - nNameLen);
                }
                else {
                    return sParams.Substring(nPosName + nNameLen);
                }
            }
            return null;
        }

        /// <summary>
        /// Formats every row of rfcTable in the format named by sTemplateResult. A template with a
        /// colon, such as "json:0,3", emits only the columns at those zero-based indexes, in the
        /// listed order; without a colon every column is emitted in metadata order. Non-numeric
        /// indexes make Convert.ToInt32 throw, and the caller reports that exception. An unknown
        /// format returns an error string.
        /// </summary>
        private string getResultOfTable(string sTemplateResult, IRfcTable rfcTable) {

            int nColon = sTemplateResult.IndexOf(":");
            if (nColon > 0)
            {
                string sMime = sTemplateResult.Substring(0, nColon);
                string[] sRefs = sTemplateResult.Substring(nColon + 1).Split(',');
                if (sMime == "html")
                {
                    // Cell text is HTML-encoded, and each row gets mouse handlers that toggle the
                    // fieldEditable class on hover.
                    string sHtml = "<table border=0 cellSpacing=0>";
                    foreach (IRfcStructure line in rfcTable)
                    {
                        sHtml += "<tr onmouseover=\"this.className='fieldEditable';\" onmouseout=\"this.className='';\">";
                        for (int i = 0; i < sRefs.Length; ++i)
                        {
                            sHtml += "<td>" + HttpUtility.HtmlEncode(line.GetString(rfcTable.GetElementMetadata(Convert.ToInt32(sRefs[i])).Name)) + "</td>";
                        }
                        sHtml += "</tr>";
                    }
                    sHtml += "</table>";
                    return sHtml;
                }
                else if (sMime == "array")
                {
                    string sArray = "[";
                    foreach (IRfcStructure line in rfcTable)
                    { 
                        sArray += " [";
                        for(int i = 0; i < sRefs.Length - 1; ++i) {
                            // Backslashes are escaped before quotes so that the backslashes added
                            // in front of quotes are not doubled again.
                            sArray += " \"" + line.GetString(rfcTable.GetElementMetadata(Convert.ToInt32(sRefs[i])).Name).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\", ";
                        }
                        sArray += "\"" + line.GetString(rfcTable.GetElementMetadata(Convert.ToInt32(sRefs[sRefs.Length - 1])).Name).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" ],";
                    }
                    // Each row ends with a comma, which is trimmed from the last row. The length
                    // check keeps an empty table from losing its opening bracket, so it yields "[
                    // ]". Two rows of a,b and c,d yield [ [ "a", "b" ], [ "c", "d" ] ].
                    if (sArray.Length > 1)
                    {
                        sArray = sArray.Substring(0, sArray.Length - 1);
                    }
                    sArray += " ]";
                    return sArray;
                }
                else if (sMime == "json")
                {
                    // Object keys are the column names from the table metadata, and the values are
                    // strings escaped like the array form. For example, "json:1" on a row whose
                    // column 1 is NAME with value 42 yields [ { "NAME" : "42" } ].
                    string sJson = "[";
                    foreach(IRfcStructure line in rfcTable) {
                        sJson += " { ";
                        for (int i = 0; i < sRefs.Length - 1; ++i)
                        {
                            sJson = sJson + "\"" + rfcTable.GetElementMetadata(Convert.ToInt32(sRefs[i])).Name + "\" : \"" + line.GetString(rfcTable.GetElementMetadata(Convert.ToInt32(sRefs[i])).Name).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\", ";
                        }
                        sJson = sJson + "\"" + rfcTable.GetElementMetadata(Convert.ToInt32(sRefs[sRefs.Length - 1])).Name + "\" : \"" + line.GetString(rfcTable.GetElementMetadata(Convert.ToInt32(sRefs[sRefs.Length - 1])).Name).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" },";
                    }
                    if (sJson.Length > 1)
                    {
                        sJson = sJson.Substring(0, sJson.Length - 1);
                    }
                    sJson += " ]";
                    return sJson;
                }
                else {
                    return "error# [SAP Connector] invalid template out of html, array or json";
                }
            }
            else
            {
                // These are the same three formats without a column list; they walk indexes 0 to
                // ElementCount - 1 and treat the last column separately so that it gets the
                // closing bracket.
                if (sTemplateResult == "html")
                {
                    string sHtml = "<table border=0 cellSpacing=0>";
                    foreach (IRfcStructure line in rfcTable)
                    {
                        sHtml += "<tr onmouseover=\"this.className='fieldEditable';\" onmouseout=\"this.className='';\">";
                        for (int i = 0; i < rfcTable.ElementCount; ++i)
                        {
                            sHtml += "<td>" + HttpUtility.HtmlEncode(line.GetString(rfcTable.GetElementMetadata(i).Name)) + "</td>";
                        }
                        sHtml += "</tr>";
                    }
                    sHtml += "</table>";
                    return sHtml;
                }
                else if (sTemplateResult == "array")
                {
                    string sArray = "[";
                    foreach (IRfcStructure line in rfcTable)
                    {
                        sArray += " [";
                        for (int i = 0; i < rfcTable.ElementCount - 1; ++i)
                        {
                            sArray += " \"" + line.GetString(rfcTable.GetElementMetadata(i).Name).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\", ";
                        }
                        sArray += "\"" + line.GetString(rfcTable.GetElementMetadata(rfcTable.ElementCount - 1).Name).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" ],";
                    }
                    if (sArray.Length > 1)
                    {
                        sArray = sArray.Substring(0, sArray.Length - 1);
                    }
                    sArray += " ]";
                    return sArray;
                }
                else if (sTemplateResult == "json")
                {
                    string sJson = "[";
                    foreach (IRfcStructure line in rfcTable)
                    {
                        sJson += " { ";
                        for (int i = 0; i < rfcTable.ElementCount - 1; ++i)
                        {
                            sJson = sJson + "\"" + rfcTable.GetElementMetadata(i).Name + "\" : \"" + line.GetString(rfcTable.GetElementMetadata(i).Name).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\", ";
                        }
                        sJson = sJson + "\"" + rfcTable.GetElementMetadata(rfcTable.ElementCount - 1).Name + "\" : \"" + line.GetString((rfcTable.GetElementMetadata(rfcTable.ElementCount - 1).Name)).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" },";
                    }
                    if (sJson.Length > 1)
                    {
                        sJson = sJson.Substring(0, sJson.Length - 1);
                    }
                    sJson += " ]";
                    return sJson;
                }
                else
                {
                    return "error# [SAP Connector] invalid template out of html, array or json";
                }
            } // end if

        } // end getResultOfTable()

    }
}
