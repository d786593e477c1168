// Stand-in for the engine's application, session, utility, form and sessions objects: the COM
// server is not here, so these keep the site's data in one SQLite database under the server path,
// created from the schema and seed rows shipped in the site's App_Data/colloa.sql, beside the
// files folder (data/files/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace stubs
{
    public class application : colloaLib.application
    {
        public dbs Dbs;
        public utility Utility;
        public form Form;
        public sessions Sessions = new sessions();
        string serverPath;
        int lastSid;

        public void load(string path, string cluster)
        {
            string root = HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
            if (path.Length == 0) path = "App_Data/";
            if (!Path.IsPathRooted(path)) path = Path.Combine(root, path);
            if (!path.EndsWith("/") && !path.EndsWith("\\")) path += "/";
            Directory.CreateDirectory(path);
            string file = path + "colloa.db";
            bool created = !File.Exists(file);
            Dbs = new dbs(file);
            if (created)
            {
                Dbs.Execute(File.ReadAllText(Path.Combine(root, "App_Data", "colloa.sql")));
                // The files folder, with the Word editor's new-document template and its folder for
                // documents saved without a name.
                Directory.CreateDirectory(path + "data/files/fixed");
                File.Copy(Path.Combine(root, "App_Data", "template.doc"), path + "data/files/template.doc", true);
            }
            Utility = new utility(Dbs);
            Form = new form(Dbs);
            serverPath = path;
        }

        public void unload(string reserved) { Dbs.close(); }
        public colloaLib.Icolloa_session newSession() { return new session(this); }
        public string path { get { return serverPath; } }
        public int NextSid() { return System.Threading.Interlocked.Increment(ref lastSid); }

        public dynamic get_objects(string name)
        {
            switch (name)
            {
                case "utility": return Utility;
                case "dbs": return Dbs;
                case "sessions": return Sessions;
                case "form": return Form;
            }
            throw new ArgumentException("no object named " + name);
        }

        public dynamic objects { get { return this; } }
        public dynamic this[string name] { get { return get_objects(name); } }
    }

    public class session : colloaLib.Icolloa_session
    {
        public readonly application App;
        public user User;
        public readonly script Script;
        readonly Dictionary<string, object> variables = new Dictionary<string, object>();
        readonly Dictionary<string, object> objects = new Dictionary<string, object>();
        int id;

        public session(application app)
        {
            App = app;
            Script = new script(this);
        }

        public void open(string nameLogin, string password, string sql)
        {
            AdoRecordset rs;
            if (nameLogin == "anonymous" && password == "0000000000")
                rs = App.Dbs.Query("select 0 as sid, 'anonymous' as name, 'anonymous' as nameLogin");
            else
            {
                rs = App.Dbs.Query("select * from userX where nameLogin=@p0 and statusX>0", nameLogin);
                if (rs.EOF) throw new Exception("invalid name to login: " + nameLogin);
                if (sql == null && !Equals(rs.Fields["password"].Value, password)) throw new Exception("invalid password for " + nameLogin);
            }
            User = new user(this, rs);
            id = App.NextSid();
        }

        public void close(int reserved) { id = 0; User = null; objects.Clear(); }
        public int sid { get { return id; } }
        public string user { get { return User == null ? "" : User.name; } }

        public dynamic get_variable(string name)
        {
            if (name == "now") return App.Utility.now();
            object value;
            return variables.TryGetValue(name, out value) ? value : null;
        }

        public void set_variable(string name, object value) { variables[name] = value; }

        public dynamic this[string name]
        {
            get
            {
                object value;
                if (objects.TryGetValue(name, out value)) return value;
                switch (name)
                {
                    case "catalogue": value = new catalogue(this); break;
                    case "user": return User;
                    case "dbs": value = App.Dbs; break;
                    case "utility": value = App.Utility; break;
                    case "form": value = App.Form; break;
                    case "workflow": value = new workflow(this); break;
                    case "script": return Script;
                    case "service": value = new service(this); break;
                    case "im": value = new im(App.Dbs); break;
                    default: return get_variable(name);
                }
                objects[name] = value;
                return value;
            }
            set { set_variable(name, value); }
        }
    }

    public class utility : cosvrLib.Icolloa_utility
    {
        readonly dbs db;
        public utility(dbs db) { this.db = db; }

        /// <summary>
        /// Settings (settingX) by name; an unknown name reads as "".
        /// </summary>
        public dynamic this[string name]
        {
            get { return (db.Scalar("select valueMemo from settingX where name=@p0", name) ?? "").ToString(); }
            set
            {
                string text = value == null ? "" : value.ToString();
                if (db.Execute("update settingX set valueMemo=@p1 where name=@p0", name, text) == 0)
                    db.Execute("insert into settingX(sid,name,valueMemo) values((select ifnull(max(sid),0)+1 from settingX),@p0,@p1)", name, text);
            }
        }

        /// <summary>
        /// Reverses what the site encodes with Global.stringEncode.
        /// </summary>
        public string decrypt(string value, int level) { return value == null ? null : global::view.Global.stringDecode(value, level); }
        public string now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }
    }

    public class form : cosvrLib.Icolloa_form
    {
        readonly dbs db;
        public form(dbs db) { this.db = db; }

        public int getUniqueId(string table, string field)
        {
            return Convert.ToInt32(db.Scalar("select ifnull(max(" + field + "),0)+1 from " + table));
        }
    }

    /// <summary>
    /// Per-user notification counts and messages.
    /// </summary>
    public class sessions : couserLib.Icolloa_sessions
    {
        readonly Dictionary<int, int> counts = new Dictionary<int, int>();
        readonly Dictionary<int, string> messages = new Dictionary<int, string>();

        public void notifyX(string uidList, string message = null, int count = 0)
        {
            lock (counts)
                foreach (string uid in (uidList ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int n = Convert.ToInt32(uid), c;
                    counts.TryGetValue(n, out c);
                    counts[n] = c + (count == 0 ? 1 : count);
                    if (message != null) messages[n] = message;
                }
        }

        public void notifyXreset(int uid, int count = 0)
        {
            lock (counts) { counts[uid] = count; messages.Remove(uid); }
        }

        public int notifyXcount(int uid, ref string pMessage)
        {
            lock (counts)
            {
                int c;
                counts.TryGetValue(uid, out c);
                string message;
                if (messages.TryGetValue(uid, out message)) pMessage = message;
                return c;
            }
        }
    }
}
