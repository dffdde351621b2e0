/*
 * Starts the service once for every test in the "service" collection. The constructor points the
 * registry, scheduled tasks and account file at a fresh temporary folder, puts a stubs folder
 * first on PATH, and writes an account with two devices and a cloud bin. It then starts the
 * service host. AppCallbacks opens a duplex channel to that host and queues each login and
 * presence callback, which tests read with Next. Dispose tears this down in reverse.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using AetherHelperLib;
using AetherServiceLib;
using Microsoft.Win32;
using PocketCloudCommonCode;
using Xunit;

namespace PocketCloudService.Tests
{
	// Starts the service as its start does, with the registry, the account file of the
	// AetherManagedWrapper stand-in and the scheduled tasks in a temporary folder.
	public class ServiceFixture : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "PocketCloudTests-" + Guid.NewGuid());
		/// <summary>
		/// The config file lives beside the service assembly, outside Folder, so it is deleted
		/// separately at start and in Dispose.
		/// </summary>
		public readonly string ConfigFile = Path.GetDirectoryName(typeof(AetherInterfaceImpl).Assembly.Location) + "\\PocketCloudConfig.txt";
		/// <summary>
		/// Port 0 lets the system choose a free port, read back once the listener has started.
		/// </summary>
		public readonly TcpListener Device = new TcpListener(IPAddress.Loopback, 0);
		public readonly ServiceHost Host;
		public readonly AppCallbacks App;

		public ServiceFixture()
		{
			Directory.CreateDirectory(Folder);
			// These variables must be set before anything below touches the registry or starts the
			// service.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
			Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(Folder, "tasks"));
			Environment.SetEnvironmentVariable("AETHER_ACCOUNT", Path.Combine(Folder, "account.txt"));
			// the token refresh asks Google's sign-in service: keep it on this machine, where it fails
			Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:9");
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test output folder until some parent holds a stubs folder.
			while (!Directory.Exists(Path.Combine(dir, "stubs")))
				dir = Path.GetDirectoryName(dir);
			// The ':' separator is the Unix form; stubs comes first, so its programs are found
			// before the system's.
			Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
			Registry.LocalMachine.CreateSubKey(@"Software\Talnerel\PocketCloud\Installed").Close();
			File.Delete(ConfigFile);
			// Deleting the file first means only this setting is present when the service starts.
			new AppConfiguration().WriteSettings("StartupType", "0");

			Device.Start();
			int port = ((IPEndPoint)Device.LocalEndpoint).Port;
			// The first device advertises the listener's port twice, so the service can connect to
			// this process; the phone gets 0.
			File.WriteAllLines(Path.Combine(Folder, "account.txt"), new string[] {
				"device|pc-1|Office PC|WINDOWS|2.7.15|" + port + "|" + port,
				"device|phone-1|Phone|IOS|3.1.0|0|0",
				"cloudbin|5000000|1250000" });
			Host = Service.Start();
			App = new AppCallbacks();
		}

		public AetherInterfaceImpl Impl
		{
			get { return (AetherInterfaceImpl)Host.SingletonInstance; }
		}

		public static void WaitUntil(Func<bool> condition)
		{
			// Polls up to 100 times, 100 ms apart (about 10 s), then checks once more so a late
			// success still passes.
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(100);
			Assert.True(condition());
		}

		public void Dispose()
		{
			((ICommunicationObject)App.Service).Abort();
			Host.Close();
			Device.Stop();
			File.Delete(ConfigFile);
			try
			{
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
				// a scheduled-task stand-in that a login started may still be writing there
			}
		}
	}

	// The desktop app: one connection to the service, and the notifications that arrive on it.
	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
	public class AppCallbacks : IAetherCallbacks
	{
		public readonly BlockingCollection<ILoginStatus> Logins = new BlockingCollection<ILoginStatus>();
		public readonly BlockingCollection<string> Presences = new BlockingCollection<string>();
		public readonly IAetherInterface Service;

		public AppCallbacks()
		{
			Service = new DuplexChannelFactory<IAetherInterface>(new InstanceContext(this), new NetTcpBinding(SecurityMode.Transport), PocketCloudService.Service.Address).CreateChannel();
		}

		public void NotifyLogin(ILoginStatus status)
		{
			Logins.Add(status);
		}

		public void NotifyPresence(string uniqueid, string devicename, IPresenceState state, IApplicationVersion version, IClientOSVersion osversion, bool rdpenabled, bool vncenabled)
		{
			Presences.Add(uniqueid + " " + devicename + " " + state + " " + version.Type + " " + version.Major + "." + version.Minor + "." + version.Build);
		}

		// Signs in, and takes the notifications of that login.
		public IAetherInterface LogIn()
		{
			// Each login is followed by one login notification and two presence notifications, one
			// per device in the account file.
			Assert.Equal(ILoginStatus.LOGINERR_OK, Service.Login("user@example.com", "token-1", "refresh-1"));
			Assert.Equal(ILoginStatus.LOGINERR_OK, Next(Logins));
			Next(Presences);
			Next(Presences);
			return Service;
		}

		public T Next<T>(BlockingCollection<T> queue)
		{
			T item;
			// Waits up to 10000 ms, then fails the test rather than returning a default.
			Assert.True(queue.TryTake(out item, 10000), "no notification arrived");
			return item;
		}

		public void Clear()
		{
			ILoginStatus status;
			string presence;
			// Logins is emptied first, then Presences, until both are empty.
			while (Logins.TryTake(out status) || Presences.TryTake(out presence))
			{
			}
		}
	}

	/// <summary>
	/// Test classes marked [Collection("service")] share one fixture instance.
	/// </summary>
	[CollectionDefinition("service")]
	public class ServiceCollection : ICollectionFixture<ServiceFixture>
	{
	}
}
