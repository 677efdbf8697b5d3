/*
 * Coordinates which local port serves signing requests, using named mutexes as markers of port
 * ownership across processes and sessions. ProcessPortRegistration, AlreadyRunning and
 * StartNewLocalInstance run under a machine-wide lock. Under that lock, registration first tries
 * to claim port 1235. Failing that, it looks for an instance already serving in this session or
 * opens a host on the first free port of the configured range, and when a port was settled it
 * reports that port to the service on 1235. Each opened host is paired with a session-local mutex
 * held for the host's lifetime, which is how FindAlreadyRunningLocalInstance detects it.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Description;

namespace XmlSigner.Core
{
    public static class PortManager
	{
		public const int PORT_1235 = 1235;
        private static readonly string ADDRESS_1235 = string.Format("https://localhost:{0}/", PORT_1235);
		/// <summary>
		/// The executing assembly must carry a GuidAttribute; without one the indexer throws and
		/// the type fails to initialize. The GUID prefixes every mutex name below.
		/// </summary>
		private static readonly string _applicationGuid = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;
		private static readonly Mutex _globalMutex;
		private static bool _locked;
		private static Mutex _host1235Mutex;
		private static Mutex _portMutex;
        private static CORSEnabledServiceHost _host1235;
        private static CORSEnabledServiceHost _portHost;

        static PortManager()
        {
            // Created unowned; GlobalLock takes ownership only for the span of one public
            // operation.
            _globalMutex = CreateMutex(true, _applicationGuid);
            _portMutex = null;
            _locked = false;
        }

		/// <summary>
		/// A Global\ prefix makes the name visible to every session on the machine, and Local\
		/// keeps it to this session. The ACL lets everyone wait on and release the mutex, so
		/// processes under other accounts can share it. Whether the mutex already existed is not
		/// used, since ownership is decided by WaitOne.
		/// </summary>
		private static Mutex CreateMutex(bool global, string value)
		{
			MutexSecurity mutexSecurity = new MutexSecurity();
			mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
			
			bool createdNew;
			return new Mutex(false, (global ? "Global" : "Local") + @"\" + value, out createdNew, mutexSecurity);
		}

        /// <summary>
        /// Claims port 1235 machine-wide with a zero-timeout wait; false means another process in
        /// any session holds it. On success the host is opened, and a session-local mutex for the
        /// same port is also taken so that FindAlreadyRunningLocalInstance in this session sees
        /// 1235 as served.
        /// </summary>
        public static bool EnsureHost1235Running()
        {
            var host1235Mutex = CreateMutex(true, FormatMutexNameForPort(PORT_1235));
            if (!host1235Mutex.WaitOne(0))
            {
                host1235Mutex.Close();
                return false;
            }
            _host1235Mutex = host1235Mutex;

            _host1235 = new CORSEnabledServiceHost(typeof(SignService), typeof(ISignService), new Uri(ADDRESS_1235));
            _host1235.Open();
                
            _portMutex = CreateMutex(false, FormatMutexNameForPort(PORT_1235));
            _portMutex.WaitOne(0);
            return true;
        }

        private static string FormatMutexNameForPort(int port)
        {
            return string.Format("{0}_port_{1}", _applicationGuid, port);
        }

        /// <summary>
        /// Tries each port from PortRangeStart to PortRangeEnd in order and keeps the first host
        /// that opens; open failures are swallowed and the next port is tried. When none opens, the
        /// loop leaves port at PortRangeEnd + 1.
        /// </summary>
        private static bool StartNewServiceHost(out int port)
        {
            for (port = Configuration.PortRangeStart; port <= Configuration.PortRangeEnd; port++)
			{
                var address = new Uri(string.Format("https://localhost:{0}/", port));
                var host = new CORSEnabledServiceHost(typeof(SignService), typeof(ISignService), address);
				try
				{
					host.Open();
                    _portHost = host;
					// This session-local mutex marks the port as served for as long as the host
					// runs.
					_portMutex = CreateMutex(false, FormatMutexNameForPort(port));
					_portMutex.WaitOne(0);
					return true;
				}
				catch { }
            }
            return false;
        }

		private static void GlobalLock()
		{
			// Waits up to five seconds for another process's operation to finish; _locked tells
			// Close whether the lock is still held.
			if (!_globalMutex.WaitOne(5000))
				throw new Exception("Failed to lock PortManager");
			_locked = true;
		}

		private static void GlobalUnlock()
		{
			_globalMutex.ReleaseMutex();
			_locked = false;
		}

        /// <summary>
        /// True only after EnsureHost1235Running succeeded in this process, and false again after
        /// Close.
        /// </summary>
        public static bool IamPort1235Session
        {
            get
            {
                return _host1235Mutex != null;
            }
        }

        /// <summary>
        /// Hosts are closed before their mutexes are released, so a process that then acquires a
        /// port mutex finds the port already free. ReleaseMutex must run on the thread that
        /// acquired each mutex.
        /// </summary>
        public static void Close()
        {
            if (_portHost != null)
                _portHost.Close();
            if (_host1235 != null)
                _host1235.Close();
            if (_host1235Mutex != null)
                _host1235Mutex.ReleaseMutex();
            if (_portMutex != null)
                _portMutex.ReleaseMutex();
            if (_locked)
                GlobalUnlock();
            _portHost = _host1235 = null;
            _host1235Mutex = _portMutex = null;
        }

		/// <summary>
		/// Probes session-local port mutexes, 1235 first and then the configured range. A failed
		/// zero-timeout wait means another holder serves that port, which is then written to port.
		/// When nothing is found, port keeps its incoming value.
		/// </summary>
		public static bool FindAlreadyRunningLocalInstance(ref int port)
		{
            var host1235Mutex = CreateMutex(false, FormatMutexNameForPort(PORT_1235));
            if (!host1235Mutex.WaitOne(0))
            {
                host1235Mutex.Close();
                port = PORT_1235;
                return true;
            }
            host1235Mutex.Close();

            for (var iport = Configuration.PortRangeStart; iport <= Configuration.PortRangeEnd; iport++)
			{
                host1235Mutex = CreateMutex(false, FormatMutexNameForPort(iport));
				if (!host1235Mutex.WaitOne(0))
				{
                    host1235Mutex.Close();
                    port = iport;
					return true;
				}
                host1235Mutex.Close();
			}

			return false;
		}
        /// <summary>
        /// Returns true only when this call opened a new host, on 1235 or in the range; finding an
        /// existing instance returns false. Example: 1235 is held elsewhere, nothing is found in
        /// this session, and with a range of 1240 to 1250 where 1240 is busy, the host opens on
        /// 1241 and 1241 is registered.
        /// </summary>
        public static bool ProcessPortRegistration(string registerId)
        {
            try
            {
                GlobalLock();
                bool launchedNew = false;
                int port = 0;
                if (EnsureHost1235Running())
                {
                    port = PORT_1235;
                    launchedNew = true;
                }
                else
                {
                    if (!FindAlreadyRunningLocalInstance(ref port))
                        launchedNew = StartNewServiceHost(out port);
                }
                // After a failed range scan port is PortRangeEnd + 1, so this test skips
                // registration.
                if (port <= Configuration.PortRangeEnd)
                {
                    var wb = new WebHttpBinding(WebHttpSecurityMode.Transport);
                    wb.TransferMode = TransferMode.Buffered;
                    wb.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                    // The registration call always goes to the host on 1235, whichever port was
                    // chosen.
                    var ep = new EndpointAddress(ADDRESS_1235);
                    using (var client = new ServiceClient<ISignService>(wb, ep))
                    {
                        client.Endpoint.EndpointBehaviors.Add(new WebHttpBehavior()
                        {
                            DefaultBodyStyle = WebMessageBodyStyle.Bare,
                            DefaultOutgoingRequestFormat = WebMessageFormat.Json,
                            HelpEnabled = true
                        });
                        client.Proxy.RegisterPort(registerId, port);
                    }
                    
                }
                return launchedNew;
            }
            finally
            {
                GlobalUnlock();
            }        
        }

		public static bool AlreadyRunning()
		{
            try
			{
                GlobalLock();
                int port = 0;
                return FindAlreadyRunningLocalInstance(ref port);
			}
			finally
			{
                GlobalUnlock();
			}
		}

        public static bool StartNewLocalInstance(out int port)
        {
            try
            {
                GlobalLock();
                // the port registration has already started this session's port host
                if (_portHost != null)
                {
                    // Reports the port of the existing host's first base address.
                    port = _portHost.BaseAddresses[0].Port;
                    return true;
                }
                return StartNewServiceHost(out port);
            }
            finally
            {
                GlobalUnlock();
            }
        }
	}
}
