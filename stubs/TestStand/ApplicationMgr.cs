// Stand-in for the TestStand UI's ApplicationMgr (NationalInstruments.TestStand.Interop.UI): it raises an
// event for every UI message the engine posts. Written from the utility's calls; not NI's code.
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Interop.UI
{
    public delegate void UIMessageEventHandler(UIMessage uiMsg, ref bool cancel);

    public delegate void BreakOnRunTimeErrorEventHandler(Execution exec, Thread initiatingThread, ref bool showDialog, ref bool breakExecution);

    public class ApplicationMgr
    {
        public event UIMessageEventHandler UIMessageEvent;
        public event BreakOnRunTimeErrorEventHandler BreakOnRunTimeError;

        public ApplicationMgr()
        {
            lock (EngineState.UIMessageSubscribers)
                EngineState.UIMessageSubscribers.Add(this);
        }

        // Called by the engine, on the posting thread, for each message in posting order.
        internal void Raise(UIMessage message)
        {
            bool cancel = false;
            UIMessageEvent?.Invoke(message, ref cancel);
            if (message.Event == UIMessageCodes.UIMsg_BreakOnRunTimeError)
            {
                bool showDialog = true, breakExecution = true;
                BreakOnRunTimeError?.Invoke(message.Execution, message.Thread, ref showDialog, ref breakExecution);
            }
        }
    }
}
