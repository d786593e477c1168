// Stand-in for the engine's script: fills a template's [!field] marks from a record, and runs
// JavaScript through Jint, where variable(name) reads the session's variables.
using System;
using Jint;

namespace stubs
{
    public class script : comvcLib.Icolloa_script
    {
        readonly Engine engine = new Engine();

        public script(session owner)
        {
            engine.SetValue("variable", new Func<string, object>(name => owner.get_variable(name)));
        }

        public string evalStringByRs(global::ADODB.Recordset rs, string script, int reserved1, int reserved2, object request)
        {
            AdoRecordset record = rs as AdoRecordset;
            for (int i = 0; record != null && !record.EOF && i < record.Names.Count; i++)
                script = script.Replace("[!" + record.Names[i] + "]", "" + record.Rows[record.Position][i]);
            return script;
        }

        /// <summary>
        /// Evaluates the code with request (a query string) as a global, and answers its value.
        /// </summary>
        public object eval(string code, object request = null)
        {
            lock (engine)
            {
                engine.SetValue("request", request as string ?? "");
                return engine.Evaluate(code).ToObject();
            }
        }

        public void addCode(string code) { lock (engine) engine.Execute(code); }
    }
}
