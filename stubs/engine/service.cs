// Stand-in for the engine's service: each package is JavaScript kept in the setting
// service.<package>, run through Jint; eval evaluates an expression against the package's code and
// answers a string as it is and any other value as JSON.
using System;
using System.Collections.Generic;
using Jint;
using Jint.Native;
using Jint.Native.Json;

namespace stubs
{
    public class service : comsLib.Icolloa_service
    {
        readonly session owner;
        readonly Dictionary<string, Engine> packages = new Dictionary<string, Engine>();

        public service(session owner) { this.owner = owner; }

        public object eval(string package, string expression, object context = null, object reserved = null)
        {
            lock (packages)
            {
                Engine engine;
                if (!packages.TryGetValue(package, out engine))
                {
                    string code = owner.App.Utility["service." + package];
                    if (code.Length == 0) throw new Exception("no service package " + package);
                    engine = new Engine();
                    engine.Execute(code);
                    packages[package] = engine;
                }
                JsValue value = engine.Evaluate(expression);
                return value.IsString() ? value.AsString() : new JsonSerializer(engine).Serialize(value).ToString();
            }
        }
    }
}
