/*
 * Turns TestStand wait results and error codes into .NET exceptions whose message is the engine's
 * error string for that code.
 */
using TSSyncLib;
using NationalInstruments.TestStand.Interop.API;
namespace ResultProcessingToolData
{
    public static class TSThrow
    {
        private const TSError WaitTimedOutError = (TSError)(-17402);
        private const TSError WaitObjectDeletedError = (TSError)(-17603);
        private const TSError WaitAbortedError = (TSError)(-17500);

        public static void Throw(WaitResult waitResult)
        {
            // A signaled wait and any unlisted result return without throwing; abort, deleted
            // object and timeout each throw their matching TestStand error.
            switch (waitResult)
            {
                case WaitResult.WaitAborted:
                    TSThrow.Throw(WaitAbortedError);
                    break;
                case WaitResult.WaitObjectDeleted:
                    TSThrow.Throw(WaitObjectDeletedError);
                    break;
                case WaitResult.WaitObjectSignaled:
                    break;
                case WaitResult.WaitTimedOut:
                    TSThrow.Throw(WaitTimedOutError);
                    break;
                default:
                    break;
            }
        }

        public static void Throw(TSError tsError)
        {
            System.Exception exception = GetException(tsError);
            if (exception != null)
            {
                throw exception;
            }
        }

        public static System.Exception GetException(TSError tsError)
        {
            // TS_Err_NoError yields null, which Throw treats as nothing to throw; any other code
            // creates a new engine to fetch its text.
            if (tsError != TSError.TS_Err_NoError)
            {
                Engine engine = new EngineClass();
                string errorString;
                engine.GetErrorString(tsError, out errorString);
                return new System.Exception(errorString);
            }
            return null;
        }
    }
}
