// Stand-in for IIS's management library (Microsoft.Web.Administration), which no registry serves
// and which needs IIS. It reads the sites, applications, virtual directories and application pools
// from the applicationHost.config file that the environment variable APPHOST_CONFIG names, and
// keeps each pool's state for the life of the process, as IIS's own service does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public class ServerManager: IDisposable
    {
        public ServerManager()
        {
            XElement host = XDocument.Load(Environment.GetEnvironmentVariable("APPHOST_CONFIG")).Root.Element("system.applicationHost");
            Sites = host.Element("sites").Elements("site").Select(site => new Site(site)).ToList();
            ApplicationPools = host.Element("applicationPools").Elements("add").Select(pool => new ApplicationPool(pool)).ToList();
        }

        public List<Site> Sites { get; private set; }

        public List<ApplicationPool> ApplicationPools { get; private set; }

        // The configuration is read whole by the constructor, so there is nothing to release.
        public void Dispose()
        {
        }
    }

    public class Site
    {
        internal Site(XElement site)
        {
            Applications = site.Elements("application").Select(application => new Application(application)).ToList();
        }

        public List<Application> Applications { get; private set; }
    }

    public class Application
    {
        internal Application(XElement application)
        {
            ApplicationPoolName = (string)application.Attribute("applicationPool");
            VirtualDirectories = application.Elements("virtualDirectory").Select(vDir => new VirtualDirectory(vDir)).ToList();
        }

        public string ApplicationPoolName { get; private set; }

        public List<VirtualDirectory> VirtualDirectories { get; private set; }
    }

    public class VirtualDirectory
    {
        internal VirtualDirectory(XElement vDir)
        {
            PhysicalPath = (string)vDir.Attribute("physicalPath");
        }

        public string PhysicalPath { get; private set; }
    }

    public class ApplicationPool
    {
        // Pool states by name, kept across ServerManager instances for the life of the process.
        private static readonly ConcurrentDictionary<string, ObjectState> states_ = new ConcurrentDictionary<string, ObjectState>();

        internal ApplicationPool(XElement pool)
        {
            Name = (string)pool.Attribute("name");
            states_.GetOrAdd(Name, (bool?)pool.Attribute("autoStart") == false ? ObjectState.Stopped : ObjectState.Started);
        }

        public string Name { get; private set; }

        public ObjectState State
        {
            get { return states_[Name]; }
        }

        public ObjectState Start()
        {
            return states_[Name] = ObjectState.Started;
        }

        public ObjectState Stop()
        {
            return states_[Name] = ObjectState.Stopped;
        }

        public ObjectState Recycle()
        {
            return states_[Name] = ObjectState.Started;
        }
    }
}
