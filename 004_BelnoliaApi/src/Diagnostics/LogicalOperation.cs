/*
 * Wraps a named logical operation on the trace correlation manager. The constructor pushes the
 * name and sets a new activity id, and Dispose pops the name again. Use it in a using block so
 * pushes and pops stay balanced.
 */
using System.Diagnostics;

namespace Belnolia.Api.Diagnostics
{
    public class LogicalOperation : System.IDisposable
    {
        #region IDisposable Members

        private bool m_Disposed = false;

        public LogicalOperation(string operationName)
        {
            Trace.CorrelationManager.StartLogicalOperation(operationName);
            // The previous activity id is overwritten and is not put back on dispose.
            Trace.CorrelationManager.ActivityId = System.Guid.NewGuid();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
                if (disposing)
                {
                    Trace.CorrelationManager.StopLogicalOperation();
                }

                m_Disposed = true;
            }
        }

        ~LogicalOperation()
        {
            // The finalizer runs on a different thread, so it does not pop from the correlation
            // stack.
            Dispose(false);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion
    }
}
