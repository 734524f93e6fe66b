/*
 * Exercises the on-demand manager helper against a private IIS configuration. The constructor
 * writes a layout of pools and sites and points APPHOST_CONFIG at it. Each test drives one helper
 * method and then reads pool state back through a separate ServerManager. A loopback HTTP listener
 * answers the URL probes, and the certificate test runs only on Windows and removes what it
 * creates.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Web.Administration;
using Proxy.OnDemandMgr.Helper;
using Xunit;

namespace Proxy.OnDemandMgr.Tests
{
    public sealed class WindowsFactAttribute: FactAttribute
    {
        public WindowsFactAttribute()
        {
            // On other platforms, setting Skip makes xUnit report the test as skipped instead of
            // running it.
            if (!OperatingSystem.IsWindows())
            {
                Skip = "The machine's personal store and private key access lists exist only on Windows.";
            }
        }
    }

    public class HelperTests
    {
        // Pool states last for the process, so each test uses pools of its own.
        private const string AppHostConfig = @"<configuration><system.applicationHost>
  <applicationPools>
    <add name='RecycleStarted' />
    <add name='RecycleStopped' autoStart='false' />
    <add name='OuterPool' autoStart='false' />
    <add name='InnerPool' autoStart='false' />
    <add name='EnsureStopped' autoStart='false' />
    <add name='EnsureStarted' />
    <add name='StepPool' />
  </applicationPools>
  <sites>
    <site name='Outer'><application path='/' applicationPool='OuterPool'><virtualDirectory path='/' physicalPath='C:\sites\outer' /></application></site>
    <site name='Inner'><application path='/' applicationPool='InnerPool'><virtualDirectory path='/' physicalPath='C:\sites\outer\inner' /></application></site>
  </sites>
</system.applicationHost></configuration>";

        private readonly ProxyOnDemandMgrHelperClass helper_;

        public HelperTests()
        {
            // This runs before every test, since xUnit builds a new class instance per test; the
            // file and variable are set before the helper is constructed.
            string path = Path.Combine(AppContext.BaseDirectory, "applicationHost.config");
            File.WriteAllText(path, AppHostConfig);
            Environment.SetEnvironmentVariable("APPHOST_CONFIG", path);
            helper_ = new ProxyOnDemandMgrHelperClass();
        }

        private static ObjectState StateOf(string poolName)
        {
            // Single throws unless exactly one pool carries the name, so a misspelled pool fails
            // the test instead of reading another pool's state.
            return new ServerManager().ApplicationPools.Single(pool => pool.Name == poolName).State;
        }

        [Fact]
        public void RecycleApplicationPoolRecyclesAStartedPoolAndStartsAStoppedOne()
        {
            // Covers a running pool and one with autoStart false, which must end up started; an
            // unknown name must return false rather than throw.
            Assert.True(helper_.RecycleApplicationPool("RecycleStarted"));
            Assert.True(helper_.RecycleApplicationPool("RecycleStopped"));
            Assert.Equal(ObjectState.Started, StateOf("RecycleStopped"));
            Assert.False(helper_.RecycleApplicationPool("NoSuchPool"));
        }

        [Fact]
        public void RecycleApplicationPoolByPathTakesTheLastVirtualDirectoryThePathIsBelow()
        {
            // The path, compared case-insensitively, lies below both site roots, and only
            // InnerPool, the deeper match, may start while OuterPool stays stopped.
            // C:\sites\outer2 shares the text prefix C:\sites\outer but is not below it, so it
            // must not match.
            Assert.True(helper_.RecycleApplicationPoolByPath("/LM/W3SVC/2/ROOT", @"c:\SITES\outer\inner\bin"));
            Assert.Equal(ObjectState.Started, StateOf("InnerPool"));
            Assert.Equal(ObjectState.Stopped, StateOf("OuterPool"));
            Assert.False(helper_.RecycleApplicationPoolByPath("/LM/W3SVC/3/ROOT", @"C:\sites\other"));
            Assert.False(helper_.RecycleApplicationPoolByPath("/LM/W3SVC/3/ROOT", @"C:\sites\outer2"));
        }

        [Fact]
        public void EnsureApplicationPoolStartedStartsAStoppedPool()
        {
            Assert.True(helper_.EnsureApplicationPoolStarted("EnsureStopped"));
            Assert.Equal(ObjectState.Started, StateOf("EnsureStopped"));
            Assert.True(helper_.EnsureApplicationPoolStarted("EnsureStarted"));
            Assert.False(helper_.EnsureApplicationPoolStarted("NoSuchPool"));
        }

        [Fact]
        public void RecycleApplicationPoolStepByStepStopsAndStartsThePool()
        {
            Assert.True(helper_.RecycleApplicationPoolStepByStep("StepPool"));
            Assert.Equal(ObjectState.Started, StateOf("StepPool"));
            Assert.False(helper_.RecycleApplicationPoolStepByStep("NoSuchPool"));
        }

        [Fact]
        public void TouchURLReturnsTheHttpStatusCode()
        {
            // Binding port 0 lets the system pick a free port, which is read back and then
            // released for HttpListener to take.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = String.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Task.Run(() =>
                {
                    // Answers exactly the two probes below: path "/" gets 200 and "/missing" gets
                    // 404.
                    for (int request = 0; request < 2; request++)
                    {
                        HttpListenerContext context = listener.GetContext();
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/" ? 200 : 404;
                        context.Response.Close();
                    }
                });

                Assert.Equal(200, helper_.TouchURL(url));
                // TouchURL must return the 404 code rather than throw.
                Assert.Equal(404, helper_.TouchURL(url + "missing"));
            }
        }

        [WindowsFact]
        public void CreateSigningCertificateStoresACertificateWithItsPrivateKey()
        {
            // A GUID in N format keeps the subject unique, so certificates left by earlier runs
            // cannot be found instead.
            string name = "helper-test-" + Guid.NewGuid().ToString("N");
            Assert.True(helper_.CreateSigningCertificate(name, Environment.UserDomainName + "\\" + Environment.UserName));
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                // With validOnly false, the search returns certificates whether or not their chain
                // validates; indexing [0] throws if none matched.
                X509Certificate2 certificate = store.Certificates.Find(X509FindType.FindBySubjectName, name, false)[0];
                Assert.True(certificate.HasPrivateKey);
                // Removes the certificate and deletes its CNG key so the machine store keeps
                // nothing from the test; the cast throws if the key is not RSACng.
                store.Remove(certificate);
                ((RSACng)certificate.GetRSAPrivateKey()).Key.Delete();
            }
        }
    }
}
