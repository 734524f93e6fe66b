/*
 * Exposes to COM a helper that drives IIS application pools through Microsoft.Web.Administration,
 * requests a URL to read its HTTP status, and creates a self-signed signing certificate. The
 * public pool methods each open a fresh ServerManager and find a pool by exact name, or, for the
 * path variant, by matching a physical path to a virtual directory. Most then hand the pool to one
 * of two private routines that poll its state around a Start or Recycle call. All methods write
 * through one static logger that each constructor call replaces. Every wait is a blocking
 * Thread.Sleep on the calling thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Principal;
using System.Net;
using Microsoft.Web.Administration;
using Proxy.Log;
using Proxy.Interface.Log;
using PrxCertificateLib;
using CERTENROLLLib;

namespace Proxy.OnDemandMgr.Helper
{
    /// <summary>
    /// The fixed GUID and ProgId identify the class to COM, and with ClassInterfaceType.None, COM
    /// callers reach it only through the interfaces it implements.
    /// </summary>
    [Guid("F632320F-2910-11E2-A0AC-005056C00008")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Proxy.OnDemandManager.Helper")]
    public class ProxyOnDemandMgrHelperClass: IProxyOnDemandMgrHelper2, IProxyOnDemandMgrHelper
    {
        /// <summary>
        /// Static, so all instances share it; it stays null until the first instance is
        /// constructed, and every later construction replaces it.
        /// </summary>
        private static IPrxLog logger_ = null;

        //Default constructor for the Class.
        public ProxyOnDemandMgrHelperClass()
        {
            logger_ = LogManager.InitializeDebugLogger("OnDemandHelper", "OD#", false);
        }

        /// <summary>
        /// Recycles a started pool or starts a stopped one, returning true only if the pool reads
        /// Started at the end. A pool still Starting or Stopping is polled up to six times at 100
        /// ms (tryCnt runs from 5 down to 0), about 600 ms, before the decision; any other state,
        /// or one still transitional after that, returns false without action.
        /// </summary>
        private bool Internal_DoRecycle(string FnParent, ApplicationPool applicationPool)
        {
            ObjectState state = applicationPool.State;

            logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            int tryCnt = 5;
            while ((state == ObjectState.Starting || (state == ObjectState.Stopping)) && tryCnt-- >= 0)
            {
                Thread.Sleep(100);
                state = applicationPool.State;
                logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            }
            
            if (state == ObjectState.Started)
            {
                logger_.WriteInfo("{0}: Requesting recycle of '{1}'", FnParent, applicationPool.Name);
                state = applicationPool.Recycle();
            }
            else if (state == ObjectState.Stopped)
            {
                logger_.WriteInfo("{0}: Requesting start of '{1}'", FnParent, applicationPool.Name);
                state = applicationPool.Start();
                // The state returned by Start is discarded; after a fixed 500 ms the live State is
                // read instead.
                Thread.Sleep(500);
                state = applicationPool.State;
            }
            else
            {
                logger_.WriteInfo("{0}: Application Pool '{1}' is not in Started or Stopped state, cannot recycle", FnParent, applicationPool.Name);
                return false;
            }

            tryCnt = 5;
            // Second bounded wait, again at most six 100 ms polls, for the pool to settle after
            // Recycle or Start; a pool still transitional after it yields false.
            while ((state == ObjectState.Starting || (state == ObjectState.Stopping)) && tryCnt-- >= 0)
            {
                Thread.Sleep(100);
                state = applicationPool.State;
                logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            }
            //wait some more to allow the last app instance to run in old w3wp.exe
            Thread.Sleep(100);

            // This final read decides the result, so a pool that stopped during the waits also
            // returns false.
            state = applicationPool.State;
            logger_.WriteInfo("{0}: State of '{1}' is {2} at function exit", FnParent, applicationPool.Name, state);
            return (state == ObjectState.Started);
        }

        /// <summary>
        /// Same polling as Internal_DoRecycle, but a pool already Started is left alone and returns
        /// true at once; only a Stopped pool is started.
        /// </summary>
        private bool Internal_DoEnsurePoolStarted(string FnParent, ApplicationPool applicationPool)
        {
            ObjectState state = applicationPool.State;

            logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            int tryCnt = 5;
            while ((state == ObjectState.Starting || (state == ObjectState.Stopping)) && tryCnt-- >= 0)
            {
                Thread.Sleep(100);
                state = applicationPool.State;
                logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            }

            if (state == ObjectState.Started)
            {
                logger_.WriteInfo("{0}: Application Pool '{1}' is started - all set!", FnParent, applicationPool.Name);
                return true;
            }
            else if (state == ObjectState.Stopped)
            {
                logger_.WriteInfo("{0}: Requesting start of '{1}'", FnParent, applicationPool.Name);
                state = applicationPool.Start();
                Thread.Sleep(500);
                state = applicationPool.State;
            }
            else
            {
                logger_.WriteInfo("{0}: Application Pool '{1}' is not in Started or Stopped state, cannot start it!", FnParent, applicationPool.Name);
                return false;
            }

            tryCnt = 5;
            while ((state == ObjectState.Starting || (state == ObjectState.Stopping)) && tryCnt-- >= 0)
            {
                Thread.Sleep(100);
                state = applicationPool.State;
                logger_.WriteInfo("{0}: State of '{1}' is {2}", FnParent, applicationPool.Name, state);
            }
            //wait some more to allow the last app instance to run in old w3wp.exe
            Thread.Sleep(100);

            state = applicationPool.State;
            logger_.WriteInfo("{0}: State of '{1}' is {2} at function exit", FnParent, applicationPool.Name, state);
            return (state == ObjectState.Started);
        }


        /// <summary>
        /// appDomainAppId is only logged. A null appDomainAppPath throws.
        /// </summary>
        public bool RecycleApplicationPoolByPath(string appDomainAppId, string appDomainAppPath)
        {
            logger_.WriteInfo("RecycleApplicationPoolByPath: appDomainAppId='{0}', appDomainAppPath='{1}'", appDomainAppId, appDomainAppPath);
            using ServerManager iisManager = new ServerManager();
            string poolName = string.Empty;
            foreach (Site site in iisManager.Sites)
            {
                foreach (Microsoft.Web.Administration.Application app in site.Applications)
                {
                    foreach (VirtualDirectory vDir in app.VirtualDirectories)
                    {
                        // This is a case-insensitive prefix test in the current culture that ends
                        // at a '\', so the virtual directory and any path below it match, but a
                        // sibling folder whose name extends it does not. The break leaves only the
                        // virtual-directory loop, so later sites and applications are still
                        // scanned and the last match wins.
                        if ((appDomainAppPath.TrimEnd('\\') + "\\").StartsWith(vDir.PhysicalPath.TrimEnd('\\') + "\\", StringComparison.CurrentCultureIgnoreCase))
                        {
                            poolName = app.ApplicationPoolName;
                            break;
                        }
                    }
                }
            }

            // An empty result means no virtual directory matched, and the method returns false
            // before touching any pool.
            if (poolName == string.Empty)
            {
                logger_.WriteInfo("RecycleApplicationPoolByPath: Unable to find Path='{0}'", appDomainAppPath);
                return false;
            }

            logger_.WriteInfo("RecycleApplicationPoolByPath: Path='{0}' is running in ApplicationPool={1}", appDomainAppPath, poolName);

            // Pool names are compared with ordinal, case-sensitive ==, unlike the path match
            // above; the first equal name is recycled.
            foreach(ApplicationPool ap in iisManager.ApplicationPools)
            {
                if (ap.Name == poolName)
                {
                    return Internal_DoRecycle("RecycleApplicationPoolByPath", ap);
                }
            }

            logger_.WriteInfo("RecycleApplicationPool: did not find pool = {0}", poolName);
            return false;
        }

        public bool EnsureApplicationPoolStarted(string appPoolName)
        {
            using ServerManager iisManager = new ServerManager();

            // Scans for the first pool whose name equals appPoolName exactly; a null or unmatched
            // name logs and returns false.
            foreach (ApplicationPool ap in iisManager.ApplicationPools)
            {
                if (ap.Name == appPoolName)
                {
                    return Internal_DoEnsurePoolStarted("EnsureApplicationPoolStarted", ap);
                }
            }

            logger_.WriteInfo("EnsureApplicationPoolStarted: did not find pool = {0}", appPoolName);
            return false;
        }
        /// <summary>
        /// Stops the pool, then starts it, polling every 500 ms with no retry cap, so the call
        /// returns only after the pool reports Stopped and then Started; an unmatched name returns
        /// false.
        /// </summary>
        public bool RecycleApplicationPoolStepByStep(string appPoolName)
        {
            using ServerManager iisManager = new ServerManager();

            foreach (ApplicationPool ap in iisManager.ApplicationPools)
            {
                if (ap.Name == appPoolName)
                {
                    logger_.WriteInfo("RecycleApplicationPool: Stopping {0}", appPoolName);
                    ObjectState state = ap.Stop();
                    while (state != ObjectState.Stopped)
                    {
                        Thread.Sleep(500);
                        state = ap.State;
                    }
                    logger_.WriteInfo("RecycleApplicationPool: Pool is stopped; starting it now...");
                    state = ap.Start();
                    while (state != ObjectState.Started)
                    {
                        Thread.Sleep(500);
                        state = ap.State;
                    }
                    logger_.WriteInfo("RecycleApplicationPool: Pool is started, returning TRUE");
                    return true;
                }
            }

            logger_.WriteInfo("RecycleApplicationPool: did not find pool = {0}", appPoolName);
            return false;
        }

        /// <summary>
        /// Same lookup as EnsureApplicationPoolStarted, but hands the matched pool to the recycle
        /// routine instead.
        /// </summary>
        public bool RecycleApplicationPool(string appPoolName)
        {
            using ServerManager iisManager = new ServerManager();
 
            foreach (ApplicationPool ap in iisManager.ApplicationPools)
            {
                if (ap.Name == appPoolName)
                {
                    return Internal_DoRecycle("RecycleApplicationPool", ap);
                }
            }
            
            logger_.WriteInfo("RecycleApplicationPool: did not find pool = {0}", appPoolName);
            return false;
        }

        /// <summary>
        /// Returns the numeric HTTP status of a GET, for example 404 for a missing page, because
        /// GetAsync does not throw on error statuses. Transport failures such as DNS or connection
        /// errors surface as exceptions instead, so the initial -1 is never returned.
        /// </summary>
        public async Task<int> TouchURLAsync(string appURL)
        {
            int httpRetCode = -1;

            // This assignment is process-wide: it limits every later ServicePointManager-based
            // connection in the process to TLS 1.2, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (HttpClient client = new HttpClient())
            using (HttpResponseMessage response = await client.GetAsync(appURL))
            {
                httpRetCode = (int)response.StatusCode;
            }

            return httpRetCode;
        }
        /// <summary>
        /// Blocks on the async call; Wait rethrows a request failure wrapped in an
        /// AggregateException, so nothing is logged in that case.
        /// </summary>
        public int TouchURL(string appURL)
        {
            Task<int> httpRet = TouchURLAsync(appURL);
            httpRet.Wait();
            logger_.WriteInfo("TouchURL({0}) http status = {1}", appURL, httpRet.Result);
            return httpRet.Result;
        }

        /// <summary>
        /// Returns true only when a certificate was created and its private-key permissions were
        /// set. A null or empty thumbprint returns false, and exceptions from certificate creation
        /// itself are not caught here.
        /// </summary>
        public bool CreateSigningCertificate(string certName, string userName)
        {
            CertificateUtils certUtils = new CertificateUtils();
            var certName500DN = new CX500DistinguishedName();
            // The subject is built as a plain CN from certName, and the same name is passed as the
            // single entry of the list argument below.
            certName500DN.Encode(String.Format("CN={0}", certName),
                X500NameFlags.XCN_CERT_X500_NAME_STR);

            var certThumbprint = certUtils.CreateSelfSignedCertificate(
                certName500DN,
                new List<string> { certName },
                certName,
                false,
                CertificateUtils.ProviderType.RSA,
                2048,
                1095);

            if (!String.IsNullOrEmpty(certThumbprint))
            {
                try
                {
                    certUtils.SetPrivateKeyAccessRightReadForTheIIS(certThumbprint);
                    // Substring(Length - 1) takes the last character, so a name ending in '$' gets
                    // no per-user grant; the Length check cannot fail because empty names are
                    // excluded first.
                    if (!String.IsNullOrEmpty(userName) && userName.Substring(userName.Length - 1) != "$")
                    {
                        certUtils.SetPrivateKeyAccessRightReadForTheUser(certThumbprint, userName);
                    }
                }
                catch (Exception ex)
                {
                    // A failure from either grant lands here, and the certificate already created
                    // is left in place.
                    logger_.WriteError("CreateSigningCertificate('{0}', '{1}') failed to set permissions for System or Administrators", certName, userName);
                    logger_.WriteException(ex);
                    return false;
                }
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// COM interface with a fixed GUID exposing pool recycle by name, the URL touch and certificate
    /// creation.
    /// </summary>
    [Guid("F6323561-2910-11E2-A0AC-005056C00008")]
    [ComVisible(true)]
    public interface IProxyOnDemandMgrHelper
    {
        bool RecycleApplicationPool(string appPoolName);

        int TouchURL(string appURL);

        bool CreateSigningCertificate(string certName, string userName);

    }

    /// <summary>
    /// Second COM interface with its own GUID, carrying only the path-based recycle.
    /// </summary>
    [Guid("F632357A-2910-11E2-A0AC-005056C00008")]
    [ComVisible(true)]
    public interface IProxyOnDemandMgrHelper2
    {
        bool RecycleApplicationPoolByPath(string appDomainAppId, string appDomainAppPath);
    }
}
