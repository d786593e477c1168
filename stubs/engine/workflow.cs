// Stand-in for the engine's workflow: runs the steps of a workflowX row over a taskX record. The
// steps are the row's stepsX, a JSON array of objects whose "page" names the step's screen and
// whose other members (name, form, actions, codes, script, notice, timeout, code, rule, mode,
// responsors, participants, requester, title, inform, error) are what that screen shows; a batch
// form's request is the start its rows are posted to (else the workflow's own). Each session
// keeps its running contexts; a positive action saves the record and moves to the next step, a
// cancel goes to the last step (the stop).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace stubs
{
    public class workflow : comvcLib.Icolloa_workflow
    {
        static int lastContext;
        readonly session owner;
        readonly Dictionary<int, context> contexts = new Dictionary<int, context>();

        public workflow(session owner) { this.owner = owner; }

        public int start(int sid, string request, string form)
        {
            AdoRecordset rs = owner.App.Dbs.Query("select * from taskX where 0");
            rs.AddNew();
            rs.Fields["sid"].Value = 0;
            foreach (string name in new[] { "subject", "contentX", "responsor", "responsorSource", "participants", "participantsSource", "messageX", "procXSource", "flowX" }) rs.Fields[name].Value = "";
            rs.Fields["modello"].Value = "taskX";
            rs.Fields["psid"].Value = 0;
            rs.Fields["stype"].Value = 0;
            rs.Fields["priority"].Value = 0;
            rs.Fields["statusX"].Value = 1;
            rs.Fields["flowSid"].Value = sid;
            rs.Fields["procX"].Value = 0;
            rs.Fields["sender"].Value = owner.User.uid;
            rs.Fields["senderSource"].Value = owner.User.name;
            rs.Fields["createdTime"].Value = owner.App.Utility.now();
            return Open(sid, rs, 0, request, form);
        }

        public int startTask(int sid, string request, string form)
        {
            AdoRecordset rs = owner.App.Dbs.Query("select * from taskX where sid=@p0", sid);
            if (rs.EOF) throw new Exception("invalid task " + sid);
            return Open((int)rs.Fields["flowSid"].Value, rs, Convert.ToInt32(rs.Fields["procX"].Value ?? 0), request, form);
        }

        int Open(int workflowSid, AdoRecordset rs, int step, string request, string form)
        {
            object steps = owner.App.Dbs.Scalar("select stepsX from workflowX where sid=@p0", workflowSid);
            if (steps == null) throw new Exception("invalid workflow " + workflowSid);
            context cx = new context(this, JArray.Parse((string)steps), rs, request ?? "");
            cx.Take(request);
            cx.Take(form);
            cx.Enter(Math.Min(step, cx.Steps.Count - 1));
            lock (contexts)
            {
                cx.Id = ++lastContext;
                contexts[cx.Id] = cx;
            }
            return cx.Id;
        }

        context Context(int id)
        {
            context cx;
            lock (contexts) if (contexts.TryGetValue(id, out cx)) return cx;
            throw new Exception("invalid context " + id);
        }

        /// <summary>
        /// 0 stops every context of the session.
        /// </summary>
        public void stop(int contextId)
        {
            lock (contexts) { if (contextId == 0) contexts.Clear(); else contexts.Remove(contextId); }
        }

        public string onInput(int contextId, ref object pParam1, ref object pParam2, ref object pParam3, ref object pParam4, ref object pParam5)
        {
            return Context(contextId).onInput(ref pParam1, ref pParam2, ref pParam3, ref pParam4, ref pParam5);
        }

        public void submitInput(int contextId, int action, object param1 = null, object param2 = null, object param3 = null, object param4 = null, object param5 = null)
        {
            Context(contextId).Submit(action, param1, param2);
        }

        public int lastAction(int contextId, int offset)
        {
            List<int> actions = Context(contextId).Actions;
            return offset < actions.Count ? actions[actions.Count - 1 - offset] : 0;
        }

        public comvcLib.Icolloa_context_wrapper this[int contextId] { get { return Context(contextId); } }

        public class context : comvcLib.Icolloa_context_wrapper
        {
            public int Id;
            public readonly JArray Steps;
            public readonly List<int> Actions = new List<int>();
            readonly List<string[]> history = new List<string[]>();
            readonly workflow owner;
            readonly AdoRecordset record;
            readonly string request;
            int index;

            public context(workflow owner, JArray steps, AdoRecordset record, string request)
            {
                this.owner = owner;
                Steps = steps;
                this.record = record;
                this.request = request;
            }

            JObject Step { get { return (JObject)Steps[index]; } }
            string Text(string name) { JToken t = Step[name]; return t == null ? null : (string)t; }
            string Filled(string name) { string t = Text(name); return t == null ? null : owner.owner.Script.evalStringByRs(record, t, 1, 0, request); }
            object Value(string name) { string t = Filled(name); return t == null ? Missing.Value : (object)t; }

            /// <summary>
            /// Takes name=value pairs into the record's fields of those names.
            /// </summary>
            public void Take(string values)
            {
                foreach (KeyValuePair<string, string> v in catalogue.Parameters(values))
                    if (v.Key != "sid" && record.Names.Contains(v.Key)) record.Fields[v.Key].Value = v.Value;
            }

            public void Enter(int step)
            {
                index = step;
                record.Fields["procX"].Value = index;
                record.Fields["procXSource"].Value = Text("name") ?? "";
                if (Text("responsors") != null) record.Fields["responsorSource"].Value = Text("responsors");
                if (Text("participants") != null) record.Fields["participantsSource"].Value = Text("participants");
                history.Add(new[] { index.ToString(), Text("name") ?? "", owner.owner.User.uid.ToString(), owner.owner.User.name, "" });
            }

            /// <summary>
            /// The current step's page, and its values in the order that page reads them, the
            /// record's [!field] marks filled in each text.
            /// </summary>
            public string onInput(ref object p1, ref object p2, ref object p3, ref object p4, ref object p5)
            {
                string page = Text("page");
                string form = Filled("form");
                switch (page)
                {
                    case "workflowForm": p1 = Value("notice"); p2 = (object)form ?? Missing.Value; p3 = Value("actions"); p4 = Value("actionNames"); p5 = Value("script"); break;
                    case "workflowForm1": p1 = form ?? ""; break;
                    case "formNotify": p1 = Filled("notice") ?? ""; if (Step["timeout"] != null) p2 = (int)Step["timeout"]; break;
                    case "formTaskflow": p1 = record; p2 = form ?? ""; p3 = Filled("actions") ?? ""; p4 = Filled("codes") ?? ""; p5 = Value("script"); break;
                    case "formTaskflowCondition": p1 = record; p2 = Filled("name") ?? ""; p3 = form ?? ""; p4 = Filled("code") ?? ""; p5 = Step["rule"] != null && (bool)Step["rule"]; break;
                    case "formToSelectResponsor": p1 = record; p2 = Filled("name") ?? ""; p3 = Step["mode"] != null ? (int)Step["mode"] : 0; p4 = Filled("requester") ?? ""; p5 = Value("title"); break;
                    case "formToSelectOldProc": p1 = record; p2 = Filled("name") ?? ""; p3 = History(); break;
                    case "workflowStop": p1 = Value("error"); p2 = Value("inform"); p3 = Actions.Count > 0 ? Actions[Actions.Count - 1] : 0; break;
                    case "workflowStopForm": p1 = (object)form ?? Missing.Value; p2 = Value("actions"); break;
                    case "workflowFormBatch": p1 = Value("notice"); p2 = (object)form ?? Missing.Value; p3 = Value("actions"); p5 = Filled("request") ?? request; break;
                }
                return page;
            }

            /// <summary>
            /// The steps passed before this one, as the JavaScript rows formToSelectOldProc lists:
            /// step, step name, then the user id and name of who acted on it.
            /// </summary>
            string History()
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < history.Count - 1; i++)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append("['").Append(string.Join("','", Array.ConvertAll(history[i], h => h.Replace("\\", "\\\\").Replace("'", "\\'")))).Append("']");
                }
                return sb.ToString();
            }

            /// <summary>
            /// A positive action takes the view state (name=value pairs) into the record, saves it
            /// and moves on: to the next step, or back to the step the record's procX names on
            /// formToSelectOldProc. A save (10, "save") keeps the posted flow in the record's flowX
            /// and stays on the step, as a draft (150) does. A counter-sign (151) saves the record
            /// and the signer's message on the step, leaves the task there for the other signers,
            /// and ends this context at the stop.
            /// Any other action goes to the stop, the last step.
            /// </summary>
            public void Submit(int action, object actionName, object viewState)
            {
                Actions.Add(action);
                if (action <= 0)
                {
                    Enter(Steps.Count - 1);
                    return;
                }
                int next = index + 1;
                if (action == 10 && "save".Equals(actionName))
                {
                    record.Fields["flowX"].Value = viewState as string;
                    next = index;
                }
                else if (Text("page") == "formToSelectOldProc") next = Convert.ToInt32(record.Fields["procX"].Value);
                else if (viewState is string) Take((string)viewState);
                record.Fields["updatedTime"].Value = owner.owner.App.Utility.now();
                if (action == 151)
                {
                    owner.owner.App.Dbs.updateRecordset(record);
                    Sign();
                    Enter(Steps.Count - 1);
                    return;
                }
                if (action != 150) Enter(Math.Min(next, Steps.Count - 1));
                owner.owner.App.Dbs.updateRecordset(record);
            }

            /// <summary>
            /// The signer's message for this step of the task holds the record's messageX under
            /// the step's name, the way the counter-sign pages count who has signed.
            /// </summary>
            void Sign()
            {
                dbs db = owner.owner.App.Dbs;
                object[] values = { record.Fields["sid"].Value, owner.owner.User.uid, Text("name") ?? "", "[<b>" + Text("name") + "</b>] " + record.Fields["messageX"].Value, record.Fields["flowSid"].Value, record.Fields["subject"].Value, owner.owner.User.name, owner.owner.App.Utility.now() };
                if (db.Execute("update messageX set contentX=@p3, statusX=1 where modello='taskX' and modelloSid=@p0 and ownerX=@p1 and subSubject=@p2", values) == 0)
                    db.Execute("insert into messageX(modello, modelloSid, ownerX, subSubject, contentX, flowSid, subject, receiverSource, createdTime, statusX) values('taskX', @p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, 1)", values);
            }

            public int totalInputs { get { return history.Count; } }
            public string fullRequest { get { return request; } }
        }
    }
}
