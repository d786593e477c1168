// Stand-in for the engine's workflow: runs the steps of a workflowX row over a taskX record.
using System;
using System.Collections.Generic;

namespace stubs
{
    public class workflow : comvcLib.Icolloa_workflow
    {
        readonly session owner;
        public workflow(session owner) { this.owner = owner; }

        public int start(int sid, string request, string form) { throw new NotImplementedException("workflow"); }
        public int startTask(int sid, string request, string form) { throw new NotImplementedException("workflow"); }
        public void stop(int contextId) { }
        public string onInput(int contextId, ref object pParam1, ref object pParam2, ref object pParam3, ref object pParam4, ref object pParam5) { throw new NotImplementedException("workflow"); }
        public void submitInput(int contextId, int action, object param1, object param2, object param3, object param4, object param5) { throw new NotImplementedException("workflow"); }
        public int lastAction(int contextId, int offset) { return 0; }
        public comvcLib.Icolloa_context_wrapper this[int contextId] { get { throw new NotImplementedException("workflow"); } }
    }
}
