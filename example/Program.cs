using System;
using System.Diagnostics;
using Proxy.OnDemandMgr.Helper;

namespace Proxy.OnDemandMgr.Example
{
    /// <summary>
    /// Plays a COM client's part: creates the helper and calls the job that the first argument
    /// names, through the COM interfaces where the job is on them.
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            // Shows the logger's lines on the console, as a debug viewer does on Windows.
            Trace.Listeners.Add(new ConsoleTraceListener());

            ProxyOnDemandMgrHelperClass helperClass = new ProxyOnDemandMgrHelperClass();
            IProxyOnDemandMgrHelper helper = helperClass;
            IProxyOnDemandMgrHelper2 helper2 = helperClass;
            object result;
            switch (args.Length > 0 ? args[0] : String.Empty)
            {
                case "recycle":
                    result = helper.RecycleApplicationPool(args[1]);
                    break;
                case "recycle-by-path":
                    result = helper2.RecycleApplicationPoolByPath(args[1], args[2]);
                    break;
                case "ensure":
                    result = helperClass.EnsureApplicationPoolStarted(args[1]);
                    break;
                case "recycle-step":
                    result = helperClass.RecycleApplicationPoolStepByStep(args[1]);
                    break;
                case "touch":
                    result = helper.TouchURL(args[1]);
                    break;
                case "cert":
                    result = helper.CreateSigningCertificate(args[1], args[2]);
                    break;
                default:
                    Console.Error.WriteLine("usage: recycle POOL | recycle-by-path APPID PATH | ensure POOL | recycle-step POOL | touch URL | cert NAME USER");
                    return 2;
            }
            Console.WriteLine(result);
            return 0;
        }
    }
}
