/*
 * Publishes one taskX record as a WeChat mass-send news article. After the session check it reads
 * the record by the sid query value. If the record has a thumbnail, it fetches an access token,
 * uploads the thumbnail image, uploads an article built from the record's fields, and sends that
 * article to a group. The token and one WebClient are reused across these calls in that order.
 * Each reply is searched as text for its expected key, and a miss throws with the raw reply, which
 * the catch writes out.
 */
using System;
using System.Net;
using System.Web;
using colloaLib;
using codataLib;
using cosvrLib;

namespace view.addon {
    public class weChat:System.Web.UI.Page {
        protected void Page_Load(object sender,EventArgs e) {
            Icolloa_session session=(Icolloa_session)Session["colloa"];
            // A session sid of zero or less stops the request before any database or network work.
            if(session.sid<=0) {
                Response.Expires=-1;
                Response.Write("error# invalid session");
                return;
            }

            try {
                Icolloa_dbs dbs=(Icolloa_dbs)Application["colloaDbs"];
                long taskSid;
                // A missing or non-numeric sid leaves taskSid at 0, so the query looks up sid=0,
                // and an empty result becomes "invalid record".
                long.TryParse(Request.QueryString["sid"],out taskSid);
                dynamic objX=dbs.executeReader("select * from taskX where sid="+taskSid.ToString());
                if(objX.EOF) {
                    throw new Exception("error# invalid record");
                }

                if(objX.Fields["thumbnails"].ActualSize>0) {
                    Icolloa_utility utility=(Icolloa_utility)((Icolloa_application)Application["colloaApplication"]).get_objects("utility");
                    String weChatId=utility["weChat.service.appId"];
                    String weChatKey=utility["weChat.service.secret"];
                    String weChatDomain=utility["weChat.service.domain"];
                    // App id, secret and domain are required, while the two API base addresses
                    // fall back to defaults when their settings are empty.
                    if(weChatId==""||weChatKey==""||weChatDomain=="") {
                        throw new Exception("invalid setting on weChat.service");
                    }
                    String weChatApi=utility["weChat.service.api"]; if(weChatApi=="") weChatApi="https://api.weixin.qq.com";
                    String weChatFileApi=utility["weChat.service.fileApi"]; if(weChatFileApi=="") weChatFileApi="http://file.api.weixin.qq.com";

                    WebClient requestWeb=new WebClient();
                    Byte[] requestData=requestWeb.DownloadData(weChatApi+"/cgi-bin/token?grant_type=client_credential&appid="+weChatId+"&secret="+weChatKey);
                    String token=System.Text.Encoding.UTF8.GetString(requestData);
                    int s=token.IndexOf("\"access_token\":\"");
                    if(s<0) {
                        throw new Exception(token);
                    }
                    // 16 is the length of "access_token":" so, for a reply of
                    // {"access_token":"ABC","expires_in":7200}, the substring runs from just after
                    // that key to the next quote, giving ABC.
                    token=token.Substring(s+16,token.IndexOf("\"",s+16)-s-16);

                    String file=objX.Fields["thumbnails"].Value;
                    s=file.IndexOf("file=");
                    // The stored value is markup in which the path follows file= and ends at the
                    // first double quote after it. For file=a%5Cb.jpg" this yields a%5Cb.jpg,
                    // which becomes a\b.jpg under the system files path.
                    file=file.Substring(s+5,file.IndexOf('"',s)-s-5);
                    file=(String)Application["system.files.path"]+file.Replace("%5C","\\");

                    requestData=requestWeb.UploadFile(weChatFileApi+"/cgi-bin/media/upload?access_token="+token+"&type=thumb","POST",file);
                    String thumb=System.Text.Encoding.UTF8.GetString(requestData);
                    s=thumb.IndexOf("\"thumb_media_id\":\"");
                    if(s<0) {
                        throw new Exception(thumb);
                    }
                    // 18 is the length of "thumb_media_id":" and the id is cut the same way as the
                    // token.
                    thumb=thumb.Substring(s+18,thumb.IndexOf("\"",s+18)-s-18);

                    // Each field is escaped differently. The author gets full JavaScript string
                    // encoding. Title and digest turn double quotes into single quotes and double
                    // their backslashes. The body doubles backslashes before escaping quotes, so
                    // the added backslashes are not doubled again. It also points relative file
                    // links at the configured domain and drops CRLF and tabs.
                    String post="{\"articles\": "+
                               "[{\"thumb_media_id\":\""+thumb+"\","+
                                 "\"author\":\""+HttpUtility.JavaScriptStringEncode((String)objX.Fields["author"].Value)+"\","+
                                 "\"title\":\""+objX.Fields["subject"].Value.Replace('"','\'').Replace("\\","\\\\")+"\","+
                                 "\"content_source_url\":\""+weChatDomain+"/item"+objX.Fields["sid"].Value+".htm\", "+
                                 "\"content\":\""+(objX.Fields["viewPortal"].ActualSize>0?
                                                    objX.Fields["viewPortal"].Value
                                                     .Replace("\\","\\\\")
                                                     .Replace("\"","\\\"")
                                                     .Replace("../view/file.aspx",weChatDomain+"/file.aspx")
                                                     .Replace("\r\n","")
                                                     .Replace("\t",""):
                                                  "")+"\","+
                                 "\"digest\":\""+(objX.Fields["subSubject"].ActualSize>0?
                                                    objX.Fields["subSubject"].Value.Replace('"','\'').Replace("\\","\\\\"):
                                                  "")+"\","+
                                 "\"show_cover_pic\":\"1\""+
                               "}]"+
                               "}";
                    // The header stays on this WebClient, so it is also sent with the sendall
                    // request.
                    requestWeb.Headers.Add("Content-Type","application/x-www-form-urlencoded");
                    requestData=requestWeb.UploadData(weChatApi+"/cgi-bin/media/uploadnews?access_token="+token,"POST",System.Text.Encoding.UTF8.GetBytes(post));
                    String media=System.Text.Encoding.UTF8.GetString(requestData);
                    s=media.IndexOf("\"media_id\":\"");
                    if(s<0) {
                        throw new Exception(media);
                    }
                    // 12 is the length of "media_id":" in the reply.
                    media=media.Substring(s+12,media.IndexOf("\"",s+12)-s-12);
                    // Without a group query value the filter uses group "0".
                    post="{\"filter\":{\"group_id\":\""+(Request.QueryString["group"]==null?"0":HttpUtility.JavaScriptStringEncode(Request.QueryString["group"]))+"\"},"+
                               "\"mpnews\":{\"media_id\":\""+media+"\"},"+
                                "\"msgtype\":\"mpnews\""+
                         "}";
                    requestData=requestWeb.UploadData(weChatApi+"/cgi-bin/message/mass/sendall?access_token="+token,"POST",System.Text.Encoding.UTF8.GetBytes(post));
                    media=System.Text.Encoding.UTF8.GetString(requestData);
                    // The send counts as successful only if the reply contains "errcode":0.
                    s=media.IndexOf("\"errcode\":0");
                    if(s<0) {
                        throw new Exception(media);
                    }
                    requestWeb=null;
                }
                else {
                    Response.Write("error# no thumbnails");
                }

                objX.Close();
                objX=null;
                dbs=null;
            }
            catch(Exception error) {
                // Every failure inside the try, including raw API replies, reaches the client
                // prefixed with "error# ".
                Response.Write("error# "+error.Message);
            }
        }

    }
}
