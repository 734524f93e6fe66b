/*
 * Declares the logging contract: formatted info and error lines plus exception reports.
 */
using System;

namespace Proxy.Interface.Log
{
    public interface IPrxLog
    {
        void WriteInfo(string format, params object[] args);

        void WriteError(string format, params object[] args);

        void WriteException(Exception ex);
    }
}
