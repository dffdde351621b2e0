using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using AetherHelperLib;
using AetherServiceLib;
using Microsoft.Win32;
using Xunit;

namespace PocketCloudService.Tests
{
	// Starts the service as its start does, with the registry, the account file of the
	// AetherManagedWrapper stand-in and the scheduled tasks in a temporary folder.
	public class ServiceFixture : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "PocketCloudTests-" + Guid.NewGuid());
		public readonly string ConfigFile = Path.GetDirectoryName(typeof(AetherInterfaceImpl).Assembly.Location) + "\\PocketCloudConfig.txt";
		public readonly TcpListener Device = new TcpListener(IPAddress.Loopback, 0);
		public readonly ServiceHost Host;

		public ServiceFixture()
		{
			Directory.CreateDirectory(Folder);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
			Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(Folder, "tasks"));
			Environment.SetEnvironmentVariable("AETHER_ACCOUNT", Path.Combine(Folder, "account.txt"));
			// the token refresh asks Google's sign-in service: keep it on this machine, where it fails
			Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:9");
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "stubs")))
				dir = Path.GetDirectoryName(dir);
			Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
			Registry.LocalMachine.CreateSubKey(@"Software\Talnerel\PocketCloud\Installed").Close();
			File.Delete(ConfigFile);

			Device.Start();
			int port = ((IPEndPoint)Device.LocalEndpoint).Port;
			File.WriteAllLines(Path.Combine(Folder, "account.txt"), new string[] {
				"device|pc-1|Office PC|WINDOWS|2.7.15|" + port + "|" + port,
				"device|phone-1|Phone|IOS|3.1.0|0|0",
				"cloudbin|5000000|1250000" });
			Host = Service.Start();
		}

		public void Dispose()
		{
			Host.Close();
			Device.Stop();
			File.Delete(ConfigFile);
			Directory.Delete(Folder, true);
		}
	}

	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
	public class AppCallbacks : IAetherCallbacks
	{
		public readonly BlockingCollection<ILoginStatus> Logins = new BlockingCollection<ILoginStatus>();
		public readonly BlockingCollection<string> Presences = new BlockingCollection<string>();

		public void NotifyLogin(ILoginStatus status)
		{
			Logins.Add(status);
		}

		public void NotifyPresence(string uniqueid, string devicename, IPresenceState state, IApplicationVersion version, IClientOSVersion osversion, bool rdpenabled, bool vncenabled)
		{
			Presences.Add(uniqueid + " " + devicename + " " + state + " " + version.Type + " " + version.Major + "." + version.Minor + "." + version.Build);
		}

		// Connects to the service as the desktop app does.
		public IAetherInterface Connect()
		{
			return new DuplexChannelFactory<IAetherInterface>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None), Service.Address).CreateChannel();
		}

		public T Next<T>(BlockingCollection<T> queue)
		{
			T item;
			Assert.True(queue.TryTake(out item, 10000), "no notification arrived");
			return item;
		}
	}

	[CollectionDefinition("service")]
	public class ServiceCollection : ICollectionFixture<ServiceFixture>
	{
	}
}
