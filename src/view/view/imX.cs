/*
 * Serves a browser chat client: one HTTP handler reads the query-string "key" and either polls for
 * new messages, stores a sent message, finds or creates a two-person conversation, pages through
 * history, renders the client page, or creates, edits or removes a group. Each branch writes to
 * the response as plain text: fields end with a double quote and records end with ::"::. Group
 * data lives in imXgroup, where a parent row has psid=0 and each member has a child row whose psid
 * is the parent's sid. The child rows also hold per-member unread counters in notifyX. SqlText and
 * SqlIds clean request values before they are pasted into the SQL strings.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;

namespace view.view
{
    public partial class imX : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {

        /// <summary>
        /// Does the login check first and then dispatches on "key". An unknown key writes nothing.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // Expires=-1 and buffering keep each poll from being answered from a cache. The
            // initialize branch later raises Expires to 10 minutes.
            context.Response.Expires = -1;
            context.Response.Buffer = true;
            context.Response.ContentType = "text/html";
            colloaLib.Icolloa_session colloa = (colloaLib.Icolloa_session)context.Session["colloa"];
            // A missing session object or a non-positive sid means the user is not logged in. If
            // Global.colloaLogin fails, the request ends with no output from this handler. If it
            // succeeds, the session object is read again because the login call has just stored
            // it.
            if (colloa == null || colloa.sid <= 0)
            {
                if (Global.colloaLogin(context.Application, context.Session, context.Request, context.Response))
                {
                    colloa = (colloaLib.Icolloa_session)context.Session["colloa"];
                }
                else return;
            }
            string action = context.Request.QueryString["key"];
            string str;
            object value;
            object missing = System.Reflection.Missing.Value;

            // Polling. The reply has one record per group with news. Its head is
            // groupSid"stype"count", followed for the open group by the sid of the oldest message
            // sent and then the raw contents of the messages.
            if (action == "getMessage")
            {
                codataLib.Icolloa_dbs dbs = (codataLib.Icolloa_dbs)context.Application["colloaDbs"];
                couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
                // groupActive is the group shown in the client. SqlIds keeps only digits, commas
                // and minus signs.
                string groupSid = SqlIds(context.Request.QueryString["groupActive"]);
                // "all" means the client watches only the active group, so no other group or
                // notification counter is reported.
                if (context.Request.QueryString["groupExcluded"] == "all")
                {
                    // The row is the current user's own child row of the group, so a non-member
                    // gets an empty reply.
                    ADODB.Recordset rd = dbs.executeReader("select psid,stype,notifyX from imXgroup where userX=" + user.uid + " and psid=" + groupSid, ref missing);
                    if (!rd.EOF)
                    {
                        // For the active group, a literal 0 takes the place of the unread count.
                        context.Response.Write(groupSid + "\"" + rd.Fields["stype"].Value + "\"0\"");
                        // notifyX counts messages that arrived for this user since the last reset.
                        // Only that many of the newest messages are fetched.
                        if (rd.Fields["notifyX"].Value > 0)
                        {
                            // The query sorts newest first. MoveLast jumps to the oldest of the
                            // fetched rows, and the loop below walks back with MovePrevious until
                            // BOF, so contents go out oldest to newest. Example: unread sids 40,
                            // 42, 45 are fetched as 45,42,40; the reply writes sid 40 and then the
                            // contents of 40, 42 and 45.
                            ADODB.Recordset newMessage = dbs.executeReadQuery("select top " + rd.Fields["notifyX"].Value.ToString() + " sid,senderX,contentX from imXmessage where groupSid=" + groupSid + " order by sid desc");
                            if (!newMessage.EOF)
                            {
                                // The sid of the oldest message sent is the first field after the
                                // header. The client gets "0" when no message was found.
                                newMessage.MoveLast();
                                context.Response.Write(newMessage.Fields[0].Value + "\"");
                            }
                            else
                                context.Response.Write("0\"");
                            // An empty recordset is at BOF as well as EOF, so the loop does not
                            // run after "0" is written.
                            while (!newMessage.BOF)
                            {
                                // Messages the user sent are skipped, because the client already
                                // shows them. They still count in notifyX only if they were
                                // counted by sendMessage, which never bumps the sender's own row.
                                if (newMessage.Fields[1].Value != user.uid)
                                    context.Response.Write(newMessage.Fields[2].Value);
                                newMessage.MovePrevious();
                            }
                            newMessage.Close();
                            newMessage = null;
                            // The counter is reset after delivery. Without this reset, the next
                            // poll would send the same messages again.
                            dbs.executeNonQuery("update imXgroup set notifyX=0 where psid=" + groupSid + " and userX=" + user.uid);
                        }
                        else if (context.Request.QueryString["first"] != null)
                        {
                            // On the client's first poll with no unread messages, the last 5
                            // messages are sent for context, including the user's own.
                            ADODB.Recordset newMessage = dbs.executeReadQuery("select top 5 sid,senderX,contentX from imXmessage where groupSid=" + groupSid + " order by sid desc", ref missing);
                            if (!newMessage.EOF)
                            {
                                newMessage.MoveLast();
                                context.Response.Write(newMessage.Fields[0].Value + "\"");
                            }
                            else
                                context.Response.Write("0\"");
                            while (!newMessage.BOF)
                            {
                                context.Response.Write(newMessage.Fields[2].Value);
                                newMessage.MovePrevious();
                            }
                            newMessage.Close();
                            newMessage = null;
                        }
                    }
                    rd.Close();
                    rd = null;
                }
                else
                {
                    // -10000 is a pseudo-group for system notifications. The client lists it in
                    // groupExcluded once it no longer wants the count, and the list is expected to
                    // end with a comma.
                    if (context.Request.QueryString["groupExcluded"].IndexOf("-10000,") < 0)
                    {
                        if (context.Request.QueryString["first"] != null)
                        {
                            // The first poll counts the user's unread messageX rows, which have
                            // statusX=1 and no firstAccessTime. Later polls ask the shared session
                            // registry for the count instead.
                            int countX = dbs.executeScalar("select count(*) from messageX where statusX=1 and ownerX=" + user.uid + " and firstAccessTime is NULL");
                            if (countX > 0)
                            {
                                // The -10000 record has the same shape as a group record: id,
                                // stype 0, and the count.
                                context.Response.Write("-10000\"0\"" + countX + "\"");
                                context.Response.Write("::\"::");
                            }
                        }
                        else
                        {
                            string subject = null;
                            int countX = ((couserLib.Icolloa_sessions)context.Application["colloaSessions"]).notifyXcount(user.uid, ref subject);
                            if (countX > 0)
                            {
                                context.Response.Write("-10000\"0\"" + countX + "\"");
                                context.Response.Write("::\"::");
                            }
                        }
                    }
                    // groupSid becomes the active id to compare against each row. A null
                    // groupActive converts to 0, which no psid should match.
                    long thisGroupId = Convert.ToInt32(groupSid);
                    // The excluded ids are joined with -10000 so the IN list stays valid when it
                    // is empty. Example: "5,7," becomes "5,7,-10000". If the list lacks a trailing
                    // comma, the last id and -10000 run together.
                    ADODB.Recordset rd = dbs.executeReader("select psid,stype,notifyX from imXgroup where userX=" + user.uid + " and notifyX>0 and psid not in (" + SqlIds(context.Request.QueryString["groupExcluded"]) + "-10000)", ref missing);
                    while (!rd.EOF)
                    {
                        // Only the active group gets its message contents inline. Other groups get
                        // just their header with the unread count, which the client can use for
                        // badges.
                        if (rd.Fields["psid"].Value == thisGroupId)
                        {
                            context.Response.Write(groupSid + "\"" + rd.Fields["stype"].Value + "\"0\"");
                            // Same oldest-to-newest walk and own-message skip as in the "all"
                            // branch, followed by a counter reset for this group only.
                            ADODB.Recordset newMessage = dbs.executeReadQuery("select top " + rd.Fields["notifyX"].Value.ToString() + " sid,senderX,contentX from imXmessage where groupSid=" + groupSid + " order by sid desc");
                            if (!newMessage.EOF)
                            {
                                newMessage.MoveLast();
                                context.Response.Write(newMessage.Fields[0].Value + "\"");
                            }
                            else
                                context.Response.Write("0\"");
                            while (!newMessage.BOF)
                            {
                                if (newMessage.Fields[1].Value != user.uid)
                                    context.Response.Write(newMessage.Fields[2].Value);
                                newMessage.MovePrevious();
                            }
                            dbs.executeNonQuery("update imXgroup set notifyX=0 where psid=" + groupSid + " and userX=" + user.uid);
                        }
                        else
                        {
                            context.Response.Write(rd.Fields["psid"].Value + "\"" + rd.Fields["stype"].Value + "\"" + rd.Fields["notifyX"].Value + "\"");
                        }
                        // Each group record ends with the separator, so the client can split the
                        // records.
                        context.Response.Write("::\"::");
                        rd.MoveNext();
                    }
                    rd.Close();
                    rd = null;
                }
                user = null;
                dbs = null;
            }
            else if (action == "sendMessage")
            {
                codataLib.Icolloa_dbs dbs = (codataLib.Icolloa_dbs)context.Application["colloaDbs"];
                couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
                // Stores the message. The content is delimited with double quotes and the sender
                // name with single quotes, so each SqlText call doubles the matching quote
                // character.
                dbs.executeNonQuery("insert into imXmessage(groupSid,senderX,senderXSource,contentX,createdTime,statusX) values(" + SqlIds(context.Request.QueryString["groupSid"]) + "," + user.uid + ",'" + SqlText(user.name, '\'') + "',\"" + SqlText(context.Request.Form["contentX"], '"') + "\",'" + colloa.get_variable("now") + "',1)");
                // Every other member's row gets the preview text and one more unread count. These
                // are the counts that the polling branch later reads and resets. The #...#
                // delimiters mark the time as a date literal.
                dbs.executeNonQuery("update imXgroup set messageX=\"" + SqlText(context.Request.Form["shortMessage"], '"') + "\",notifyX=notifyX+1,updatedTime=#" + colloa.get_variable("now") + "# where psid=" + SqlIds(context.Request.QueryString["groupSid"]) + " and userX<>" + user.uid);
                // The sender's row gets the same preview and time but no count, so the sender is
                // never notified of their own message.
                dbs.executeNonQuery("update imXgroup set messageX=\"" + SqlText(context.Request.Form["shortMessage"], '"') + "\",updatedTime=#" + colloa.get_variable("now") + "# where psid=" + SqlIds(context.Request.QueryString["groupSid"]) + " and userX=" + user.uid);
                user = null;
                dbs = null;
            }
            else if (action == "getGroupByUser")
            {
                codataLib.Icolloa_dbs dbs = (codataLib.Icolloa_dbs)context.Application["colloaDbs"];
                couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
                // A two-person conversation stores the partner's uid in each member row's stype,
                // which is 0 in group rows. A row owned by the target whose stype is the current
                // user therefore identifies the existing conversation, and its psid is returned.
                value = dbs.executeScalar("select psid from imXgroup where stype=" + user.uid + " and userX=" + SqlIds(context.Request.QueryString["userX"]));
                if (value != null)
                {
                    context.Response.Write(value);
                }
                else
                {
                    // No conversation exists yet, so a parent row is created with a fresh sid. Its
                    // name is built as "target,me,".
                    value = ((cosvrLib.Icolloa_form)colloa["form"]).getUniqueId("imXgroup", "sid");
                    str = value.ToString();
                    dbs.executeNonQuery("insert into imXgroup(psid,sid,stype,name,createdTime,updatedTime,statusX) values(0," + str + ",0,'" + SqlText(context.Request.QueryString["userXSource"], '\'') + "," + SqlText(user.name, '\'') + ",','" + colloa.get_variable("now") + "','" + colloa.get_variable("now") + "',1)");
                    value = ((cosvrLib.Icolloa_form)colloa["form"]).getUniqueId("imXgroup", "sid");
                    string tsid = value.ToString();
                    // Row for the target user, with stype set to the current user. This is the row
                    // the lookup above finds next time.
                    dbs.executeNonQuery("insert into imXgroup(psid,sid,stype,userX,userXSource,createdTime,updatedTime,notifyX,statusX) values(" + str + "," + tsid + "," + user.uid.ToString() + "," + SqlIds(context.Request.QueryString["userX"]) + ",'" + SqlText(context.Request.QueryString["userXSource"], '\'') + "','" + colloa.get_variable("now") + "','" + colloa.get_variable("now") + "',0,1)");
                    value = ((cosvrLib.Icolloa_form)colloa["form"]).getUniqueId("imXgroup", "sid");
                    tsid = value.ToString();
                    // Mirror row for the current user, with stype set to the target. Both rows
                    // start with notifyX=0.
                    dbs.executeNonQuery("insert into imXgroup(psid,sid,stype,userX,userXSource,createdTime,updatedTime,notifyX,statusX) values(" + str + "," + tsid + "," + SqlIds(context.Request.QueryString["userX"]) + "," + user.uid.ToString() + ",'" + SqlText(user.name, '\'') + "','" + colloa.get_variable("now") + "','" + colloa.get_variable("now") + "',0,1)");
                    context.Response.Write(str);
                }
                user = null;
                dbs = null;
            }
            // History paging. The reply starts with a cursor sid, or 0 when there are no older
            // pages, followed by up to 10 message contents, oldest first.
            if (action == "getMessageHistory")
            {
                codataLib.Icolloa_dbs dbs = (codataLib.Icolloa_dbs)context.Application["colloaDbs"];
                // The caller must own a child row of the group. Otherwise the handler writes an
                // error and stops.
                if (Convert.ToInt32(dbs.executeScalar("select count(*) from imXgroup where psid=" + SqlIds(context.Request.QueryString["groupActive"]) + " and userX=" + ((couserLib.Icolloa_user)context.Session["user"]).uid, ref missing)) == 0)
                {
                    context.Response.Write("error# no right");
                    return;
                }
                string firstMessageSid = SqlIds(context.Request.QueryString["firstMessageSid"]);
                // A value of -1 means the client has no cursor and instead reports how many
                // messages it already shows (countOnPage). The cursor is then placed just below
                // the countOnPage-th newest message.
                if (firstMessageSid == "-1")
                {
                    int countX = Convert.ToInt32(context.Request.QueryString["countOnPage"]);
                    if (countX == 0)
                        firstMessageSid = "";
                    else
                    {
                        ADODB.Recordset rd = dbs.executeReader("select sid from imXmessage where groupSid=" + SqlIds(context.Request.QueryString["groupActive"]) + " and statusX>0 order by sid desc", ref missing);
                        while (!rd.EOF)
                        {
                            // Example: countOnPage=3 and sids 50,48,45,40 give "and sid<45" on the
                            // third row, so the page starts at 40. A countOnPage of 0 leaves the
                            // filter empty and returns the newest 10.
                            if ((--countX) == 0)
                            {
                                firstMessageSid = "and sid<" + rd.Fields[0].Value;
                                break;
                            }
                            rd.MoveNext();
                        }
                        rd.Close();
                        rd = null;
                    }
                }
                else
                    firstMessageSid = "and sid<" + firstMessageSid;
                // Only messages with statusX>0 are shown. Each page reads newest first below the
                // cursor and is then walked back with MovePrevious, like the polling branch.
                ADODB.Recordset rs = dbs.executeReadQuery("select top 10 sid,contentX from imXmessage where groupSid=" + SqlIds(context.Request.QueryString["groupActive"]) + " and statusX>0 " + firstMessageSid + " order by sid desc", ref missing);
                if (!rs.EOF)
                {
                    rs.MoveLast();
                    // Fewer than 10 rows means the oldest message has been reached, so 0 tells the
                    // client to stop paging. Otherwise the oldest sid on this page becomes the
                    // next firstMessageSid.
                    if (rs.RecordCount < 10)
                        context.Response.Write("0::\"::");
                    else
                        context.Response.Write(rs.Fields[0].Value + "::\"::");
                }
                else
                    context.Response.Write("0::\"::");
                while (!rs.BOF)
                {
                    context.Response.Write(rs.Fields[1].Value);
                    rs.MovePrevious();
                }
                rs.Close();
                rs = null;
                dbs = null;
            }
            else if (action == "initialize")
            {
                // The rendered client page may be cached for 10 minutes, unlike the polling
                // replies.
                context.Response.Expires = 10;
                comvcLib.Icolloa_catalogue catalogue = (comvcLib.Icolloa_catalogue)context.Session["catalogue"];
                // The session's page head template has its [!name] placeholder replaced with the
                // HTML-encoded name parameter.
                context.Response.Write(((string)context.Session["system.ui.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Request.QueryString["name"])));
                // Renders the catalogue view registered as client.imX between the session's head
                // and foot templates.
                context.Response.Write(catalogue.getView(catalogue.getSidByName("client.imX", ref missing), ""));
                context.Response.Write(context.Session["system.ui.foot"]);
                catalogue = null;
            }
            else if (action == "setGroup")
            {
                codataLib.Icolloa_dbs dbs = (codataLib.Icolloa_dbs)context.Application["colloaDbs"];
                // The sign of groupSid chooses the operation: negative removes a group, 0 creates
                // one, and positive edits one.
                str = SqlIds(context.Request.Form["groupSid"]);
                // For removal and editing, the absolute id must be a group in which the user has a
                // child row. A creator who left themselves out of the member list has only the
                // parent row and fails this check.
                if (str != "0" && Convert.ToInt32(dbs.executeScalar("select count(*) from imXgroup where psid=" + str.TrimStart('-') + " and userX=" + ((couserLib.Icolloa_user)context.Session["user"]).uid, ref missing)) == 0)
                {
                    context.Response.Write("error# no right");
                    return;
                }
                if (str.Substring(0, 1) == "-")
                {
                    str = str.Substring(1);
                    // Removal sets statusX=0 on the parent row (sid) and all member rows (psid)
                    // together.
                    dbs.executeNonQuery("update imXgroup set statusX=0 where sid=" + str + " or psid=" + str);
                }
                else if (str == "0") // ==0 ? Creat new group
                {
                    cosvrLib.Icolloa_form form = (cosvrLib.Icolloa_form)colloa["form"];
                    couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
                    value = form.getUniqueId("imXgroup", "sid");
                    str = value.ToString();
                    string name = SqlText(context.Request.Form["name"], '"');
                    string desc = SqlText(context.Request.Form["desc"], '"');
                    string member = SqlIds(context.Request.Form["member"]);
                    string memberSource = SqlText(context.Request.Form["memberSource"], '"');
                    // The parent row stores the full comma lists of member ids and names, and
                    // records the creator in userX.
                    dbs.executeNonQuery("insert into imXgroup(psid,sid,stype,name,description,createdTime,updatedTime,statusX,userX,userXSource,memberX,memberXSource) values(0," + str + ",0,\"" + name + "\",\"" + desc + "\",\"" + colloa.get_variable("now") + "\",\"" + colloa.get_variable("now") + "\",1," + user.uid + ",\"" + SqlText(user.name, '"') + "\",\"" + member + "\",\"" + memberSource + "\")");
                    // member and memberSource are walked in step as parallel comma lists, each
                    // item ending at a comma. Example: "3,8," with "Ann,Bob," yields the pairs
                    // 3/Ann and 8/Bob. The loop stops as soon as either list runs out of commas,
                    // so a last item with no trailing comma gets no row.
                    int index1 = 0, index2 = member.IndexOf(","), memberSourceBreak1 = 0, memberSourceBreak2 = memberSource.IndexOf(",");
                    while (index2 > 0 && memberSourceBreak2 > 0)
                    {
                        // Each member gets a child row with its own fresh sid, a zero unread
                        // count, and a copy of the full member list.
                        dbs.executeNonQuery("insert into imXgroup(psid,sid,stype,name,description,userX,userXSource,createdTime,updatedTime,notifyX,statusX,memberX) values(" + str + "," + form.getUniqueId("imXgroup", "sid") + ",0,\"" + name + "\",\"" + desc + "\"," + member.Substring(index1, index2 - index1) + ",\"" + memberSource.Substring(memberSourceBreak1, memberSourceBreak2 - memberSourceBreak1) + "\",\"" + colloa.get_variable("now") + "\",\"" + colloa.get_variable("now") + "\",0,1,\"" + member + "\")");
                        index1 = index2 + 1;
                        index2 = member.IndexOf(",", index1);
                        memberSourceBreak1 = memberSourceBreak2 + 1;
                        memberSourceBreak2 = memberSource.IndexOf(",", memberSourceBreak1);
                    }
                    context.Response.Write(str);
                    user = null;
                    form = null;
                }
                else
                {
                    cosvrLib.Icolloa_form form = (cosvrLib.Icolloa_form)colloa["form"];
                    string name = SqlText(context.Request.Form["name"], '"');
                    string desc = SqlText(context.Request.Form["desc"], '"');
                    string member = SqlIds(context.Request.Form["member"]);
                    string memberSource = SqlText(context.Request.Form["memberSource"], '"');
                    dbs.executeNonQuery("update imXgroup set name=\"" + name + "\",description=\"" + desc + "\",memberX=\"" + member + "\",memberXSource=\"" + memberSource + "\",updatedTime=\"" + colloa.get_variable("now") + "\" where sid=" + str);
                    // Child rows of members no longer listed are deleted outright. The -10000
                    // keeps the IN list valid and depends on member ending with a comma.
                    dbs.executeNonQuery("delete from imXgroup where psid=" + str + " and userX not in (" + member + "-10000)");
                    int index1 = 0, index2 = member.IndexOf(","), memberSourceBreak1 = 0, memberSourceBreak2 = memberSource.IndexOf(",");
                    while (index2 > 0 && memberSourceBreak2 > 0)
                    {
                        // Existing member rows are updated in place, so their unread counts
                        // survive. When no row was affected, the member is new and gets inserted
                        // with a zero count.
                        if (dbs.executeNonQuery("update imXgroup set name=\"" + name + "\",description=\"" + desc + "\",memberX=\"" + member + "\" where psid=" + str + " and userX=" + member.Substring(index1, index2 - index1)) == 0)
                        {
                            dbs.executeNonQuery("insert into imXgroup(psid,sid,stype,name,description,userX,userXSource,createdTime,updatedTime,notifyX,statusX,memberX) values(" + str + "," + form.getUniqueId("imXgroup", "sid") + ",0,\"" + name + "\",\"" + desc + "\"," + member.Substring(index1, index2 - index1) + ",\"" + memberSource.Substring(memberSourceBreak1, memberSourceBreak2 - memberSourceBreak1) + "\",\"" + colloa.get_variable("now") + "\",\"" + colloa.get_variable("now") + "\",0,1,\"" + member + "\")");
                        }
                        index1 = index2 + 1;
                        index2 = member.IndexOf(",", index1);
                        memberSourceBreak1 = memberSourceBreak2 + 1;
                        memberSourceBreak2 = memberSource.IndexOf(",", memberSourceBreak1);
                    }
                    form = null;
                }
                dbs = null;
            }
            colloa = null;
        }

        /// <summary>
        /// Returning true lets ASP.NET reuse one instance for many requests. All request state
        /// lives in locals of ProcessRequest.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns null for null input, and C# concatenation then adds nothing to the SQL text.
        /// </summary>
        private static string SqlText(string value, char quote)
        {
            if (value == null)
                return null;
            // Doubling the delimiter keeps it literal inside a string delimited by that character.
            // For example, with a single quote, O'Neil becomes O''Neil.
            return value.Replace(quote.ToString(), new string(quote, 2));
        }

        /// <summary>
        /// Keeps only the characters of a signed, comma-separated id list. For example, "12, 5;x"
        /// becomes "12,5". Null stays null, and input with no such characters becomes an empty
        /// string.
        /// </summary>
        private static string SqlIds(string value)
        {
            if (value == null)
                return null;
            StringBuilder ids = new StringBuilder();
            foreach (char c in value)
            {
                if ((c >= '0' && c <= '9') || c == ',' || c == '-')
                    ids.Append(c);
            }
            return ids.ToString();
        }
    }
}
