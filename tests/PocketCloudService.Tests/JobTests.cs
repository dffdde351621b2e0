/*
 * Drives the service's contract as the client app does and checks both the direct replies and what
 * the service pushes back. Pushed items arrive in the Logins and Presences queues of AppCallbacks,
 * and app.Next takes them one at a time. All tests share one ServiceFixture, so the login, the
 * settings and the static subscription carry over between them, and each test resets what it
 * depends on. The expected devices and storage figures are those of the account the fixture
 * provides.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using AetherHelperLib;
using AetherManagedWrapper;
using AetherServiceLib;
using Microsoft.Win32;
using PocketCloudCommonCode;
using Xunit;

namespace PocketCloudService.Tests
{
	// One test a job, through the service as its start hosts it, called as the desktop app calls it.
	[Collection("service")]
	public class JobTests
	{
		/// <summary>
		/// Shared across the collection; it supplies the service implementation for simulating
		/// library pushes, the device listener and a scratch folder.
		/// </summary>
		private readonly ServiceFixture fixture;
		private readonly AppCallbacks app;
		/// <summary>
		/// Reads and writes the same settings store the service uses, so tests can prepare or
		/// inspect settings directly.
		/// </summary>
		private readonly AppConfiguration config = new AppConfiguration();

		public JobTests(ServiceFixture fixture)
		{
			this.fixture = fixture;
			app = fixture.App;
			// Drops notifications left by earlier tests, so the first app.Next in each test sees
			// this test's own.
			app.Clear();
		}

		/// <summary>
		/// Discards login notifications up to the NOT_CONNECTED that Logout produces, so a
		/// following app.Next cannot pick up a stale one.
		/// </summary>
		private void LogOut(IAetherInterface service)
		{
			service.Logout();
			while (app.Next(app.Logins) != ILoginStatus.LOGINERR_NOT_CONNECTED)
			{
			}
		}

		[Fact]
		public void StartLogsInWithSavedCredentialsOnlyWhenStartupTypeIsOne()
		{
			// Ending offline first means that any login seen below comes from InitService.
			IAetherInterface service = app.LogIn();
			LogOut(service);
			config.WriteSettings("Username", "saved@example.com");
			config.WriteSettings("ConnString", "saved-token");
			config.WriteSettings("StartupType", "0");
			// With StartupType 0, re-running InitService must not sign in with the saved
			// credentials, so the state stays offline.
			AetherInterfaceImpl.InitService();
			string username;
			Assert.Equal(ILoginState.LOGIN_STATE_OFFLINE, service.GetLoginState(out username));

			config.WriteSettings("StartupType", "1");
			// With StartupType 1, InitService signs in with the saved username and token, and the
			// app is told LOGINERR_OK.
			AetherInterfaceImpl.InitService();
			Assert.Equal(ILoginStatus.LOGINERR_OK, app.Next(app.Logins));
			Assert.Equal(ILoginState.LOGIN_STATE_ONLINE, service.GetLoginState(out username));
			// The returned name is the account id: the user name followed by a slash and a
			// resource part.
			Assert.Equal("saved@example.com/PocketCloud", username);
		}

		[Fact]
		public void LoginNotifiesTheAppOfTheLoginAndEachDevice()
		{
			IAetherInterface service = app.Service;

			Assert.Equal(ILoginStatus.LOGINERR_OK, service.Login("user@example.com", "token-1", "refresh-1"));
			Assert.Equal(ILoginStatus.LOGINERR_OK, app.Next(app.Logins));
			// Both devices are pushed after the login notification in no fixed order, so they are
			// sorted before comparing.
			string[] devices = { app.Next(app.Presences), app.Next(app.Presences) };
			Array.Sort(devices);
			// Each line gives the id, name, presence, application type and version, as
			// AppCallbacks formats NotifyPresence.
			Assert.Equal(new[] { "pc-1 Office PC PRESENCE_STATE_ONLINE COMPUTER_WINDOWS 2.7.15", "phone-1 Phone PRESENCE_STATE_ONLINE MOBILE_OS_IOS 3.1.0" }, devices);
			string username;
			Assert.Equal(ILoginState.LOGIN_STATE_ONLINE, service.GetLoginState(out username));
			Assert.Equal("user@example.com/PocketCloud", username);

			// An empty token is refused. The refusal is pushed and is followed by a NOT_CONNECTED
			// push, because the service logs out on invalid credentials.
			Assert.Equal(ILoginStatus.LOGINERR_INVALID_CREDS, service.Login("user@example.com", "", "refresh-1"));
			Assert.Equal(ILoginStatus.LOGINERR_INVALID_CREDS, app.Next(app.Logins));
			Assert.Equal(ILoginStatus.LOGINERR_NOT_CONNECTED, app.Next(app.Logins));
		}

		[Fact]
		public void LogoutGoesOfflineAndTellsTheApp()
		{
			IAetherInterface service = app.LogIn();

			Assert.True(service.Logout());
			Assert.Equal(ILoginStatus.LOGINERR_NOT_CONNECTED, app.Next(app.Logins));
			string username;
			Assert.Equal(ILoginState.LOGIN_STATE_OFFLINE, service.GetLoginState(out username));
		}

		[Fact]
		public void RefreshPresenceSendsTheDevicesThatAreOnline()
		{
			IAetherInterface service = app.LogIn();

			service.RefreshPresence();
			// Refreshing pushes both online devices, so the two lines differ.
			Assert.NotEqual(app.Next(app.Presences), app.Next(app.Presences));

			// Simulates the connection library reporting pc-1 offline; the service forwards the
			// change at once.
			fixture.Impl.PresenceNotifyCallback(new PresenceNotificationData("pc-1", "Office PC", PresenceState.PRESENCE_STATE_OFFLINE,
				new AetherVersionInterface(ApplicationType.COMPUTER_WINDOWS, 2, 7, 15), 0, 0));
			Assert.StartsWith("pc-1 Office PC PRESENCE_STATE_OFFLINE", app.Next(app.Presences));
			// pc-1 is now offline, so a refresh sends phone-1 alone; the one-second TryTake
			// confirms that no second line follows.
			service.RefreshPresence();
			Assert.StartsWith("phone-1 ", app.Next(app.Presences));
			string more;
			Assert.False(app.Presences.TryTake(out more, 1000));

			fixture.Impl.PresenceNotifyCallback(new PresenceNotificationData("phone-1", "Phone", PresenceState.PRESENCE_STATE_ONLINE,
				new AetherVersionInterface(ApplicationType.MOBILE_OS_IOS, 3, 2, 0), 0, 0));
			// Discards the forwarded update. The refresh after it must report version 3.2.0, which
			// shows the service keeps each device's latest presence.
			app.Next(app.Presences);
			service.RefreshPresence();
			Assert.Equal("phone-1 Phone PRESENCE_STATE_ONLINE MOBILE_OS_IOS 3.2.0", app.Next(app.Presences));
		}

		[Fact]
		public void TunnelsRelayBytesToTheDevice()
		{
			IAetherInterface service = app.LogIn();
			int connectionid, port;

			// pc-1 is tried as both an RDP and a VNC target, and both tunnels are accepted on
			// fixture.Device.
			foreach (bool rdp in new[] { true, false })
			{
				IConnectionStatus status = rdp ? service.CreateRdpProxy("pc-1", 2000, out connectionid, out port)
					: service.CreateVncProxy("pc-1", 2000, out connectionid, out port);
				Assert.Equal(IConnectionStatus.CONNECT_OK, status);
				// Connecting to the returned local port makes the relay link this client to the
				// connection accepted on fixture.Device; bytes are then checked in both
				// directions.
				using (TcpClient client = new TcpClient("127.0.0.1", port))
				using (TcpClient device = fixture.Device.AcceptTcpClient())
				{
					byte[] buffer = new byte[4];
					client.GetStream().Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
					Assert.Equal(4, device.GetStream().Read(buffer, 0, 4));
					Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
					device.GetStream().Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
					Assert.Equal(4, client.GetStream().Read(buffer, 0, 4));
					Assert.Equal("pong", Encoding.ASCII.GetString(buffer));
				}
			}

			// An unknown id counts as unregistered. phone-1 is known but has no VNC port, so its
			// program counts as disabled.
			Assert.Equal(IConnectionStatus.CONNERR_REMOTE_UNREGISTERED, service.CreateRdpProxy("unknown", 2000, out connectionid, out port));
			Assert.Equal(IConnectionStatus.CONNERR_REMOTE_PROGRAM_DISABLED, service.CreateVncProxy("phone-1", 2000, out connectionid, out port));
		}

		[Fact]
		public void CloudbinStorageIsTheAccountsFigures()
		{
			IAetherInterface service = app.LogIn();
			UInt64 total, used;

			service.GetCloudbinStorage(out total, out used);

			// These are the account's stored total and used bytes.
			Assert.Equal(5000000UL, total);
			Assert.Equal(1250000UL, used);
		}

		[Fact]
		public void PremiumInfoIsUnpaidUnlessSubscribed()
		{
			IAetherInterface service = app.LogIn();
			bool subscribed;
			UInt32 count;
			string expiry;

			service.GetPremiumInfo(out subscribed, out count, out expiry);
			Assert.False(subscribed);
			// With no subscription set, the account reads as unpaid, with a count of 1 and an
			// empty expiry string.
			Assert.Equal(1U, count);
			Assert.Equal("", expiry);

			// Subscription is static and shared by every test, so finally resets it even if the
			// call throws.
			AetherWPCWS.Subscription = new WPCWSAccountInfo(true, 3, 1924992000000);
			try
			{
				service.GetPremiumInfo(out subscribed, out count, out expiry);
			}
			finally
			{
				AetherWPCWS.Subscription = null;
			}
			Assert.True(subscribed);
			Assert.Equal(3U, count);
			// The end date comes back as a short date string in the current culture.
			Assert.Equal(new DateTime(2031, 1, 1).ToShortDateString(), expiry);
		}

		[Fact]
		public void WebLinksNameTheDeviceAndCarryTheAuthCode()
		{
			IAetherInterface service = app.LogIn();
			string url;

			// A known device gets a files link carrying the login token as auth, and the id
			// Cloudbin gets the cloudbin link instead. The purchase link uses the part of the
			// account id before the slash, escaped so @ becomes %40. An unknown device gives -1.
			Assert.Equal(0, service.GetXactoLink("pc-1", out url));
			Assert.Equal("https://xacto.invalid/files/pc-1?auth=token-1", url);
			Assert.Equal(0, service.GetXactoLink("Cloudbin", out url));
			Assert.Equal("https://xacto.invalid/cloudbin/Cloudbin?auth=token-1", url);
			Assert.Equal(0, service.GetPremiumPurchaseLink(out url));
			Assert.Equal("https://xacto.invalid/premium/user%40example.com?auth=token-1", url);
			Assert.Equal(-1, service.GetXactoLink("unknown", out url));
		}

		[Fact]
		public void SettingsAreSavedAndRead()
		{
			IAetherInterface service = app.Service;

			service.SetSettings(ISettingsKey.SETTING_LOGIN_STARTUP, 0);
			Assert.Equal(0, service.GetSettings(ISettingsKey.SETTING_LOGIN_STARTUP));
			service.SetSettings(ISettingsKey.SETTING_LOGIN_STARTUP, 1);
			Assert.Equal(1, service.GetSettings(ISettingsKey.SETTING_LOGIN_STARTUP));

			service.SetSettings(ISettingsKey.SETTING_VNC_PORT, 5901);
			Assert.Equal(5901, service.GetSettings(ISettingsKey.SETTING_VNC_PORT));
			service.SetSettings(ISettingsKey.SETTING_VNC_PORT, 0);
			Assert.Equal(0, service.GetSettings(ISettingsKey.SETTING_VNC_PORT));
			// Setting the VNC port to 0 is stored as VncChoice 0.
			Assert.Equal("0", config.ReadSettings("VncChoice"));

			// The RDP and RFB ports are read from these registry values rather than from the
			// settings file, so the test writes them there.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp"))
				key.SetValue("PortNumber", 3390);
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Talnerel\PocketCloud Windows Companion\RemoteAccess"))
				key.SetValue("RfbPort", 28791);
			Assert.Equal(3390, service.GetSettings(ISettingsKey.SETTING_RDP_PORT));
			Assert.Equal(28791, service.GetSettings(ISettingsKey.SETTING_RFB_PORT));

			// DisableSleep is stored as the text 1 or 0.
			service.SetSettings(ISettingsKey.SETTING_DISABLE_SLEEP, 1);
			Assert.Equal("1", config.ReadSettings("DisableSleep"));
			service.SetSettings(ISettingsKey.SETTING_DISABLE_SLEEP, 0);
			Assert.Equal("0", config.ReadSettings("DisableSleep"));
		}

		[Fact]
		public void DisableFirstTimeLaunchFlagClearsFirstTimeLaunch()
		{
			Utility.SetDWORDToRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud\Installed", "FirstTimeLaunch", 1);

			app.Service.DisableFirstTimeLaunchFlag();

			// Reading with a default of 1 means that a result of 0 shows the value was written as
			// 0 rather than deleted.
			Assert.Equal(0, Utility.GetDWORDFromRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud\Installed", "FirstTimeLaunch", 1));
		}

		[Fact]
		public void SaveToFileWritesTheDataInTheCacheFolderOnly()
		{
			string file = Path.Combine(AetherInterfaceImpl.CreateCachePath(), "PocketCloudTests-saved.txt");
			string outside = Path.Combine(fixture.Folder, "saved.txt");

			// The second path lies outside the cache folder, so no file may appear there.
			app.Service.SaveToFile(file, "computers");
			app.Service.SaveToFile(outside, "computers");

			Assert.Equal("computers", File.ReadAllText(file));
			File.Delete(file);
			Assert.False(File.Exists(outside));
			// Each non-loopback IPv4 address must refuse a connection on the service's port,
			// because the endpoint listens on loopback only.
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
				foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
					if (address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
						Assert.Throws<SocketException>(() => new TcpClient().Connect(address.Address, new Uri(Service.Address).Port));
		}

		[Fact]
		public void InvalidCredentialsFromTheCloudLogTheAccountOut()
		{
			IAetherInterface service = app.LogIn();

			// Simulates the library reporting invalid credentials; the service forwards the report
			// and then logs out, which gives a NOT_CONNECTED push.
			fixture.Impl.LoginNotifyCallback(new LoginNotificationData(LoginStatus.LOGINERR_INVALID_CREDS));

			Assert.Equal(ILoginStatus.LOGINERR_INVALID_CREDS, app.Next(app.Logins));
			Assert.Equal(ILoginStatus.LOGINERR_NOT_CONNECTED, app.Next(app.Logins));
			string username;
			Assert.Equal(ILoginState.LOGIN_STATE_OFFLINE, service.GetLoginState(out username));
		}

		[Fact]
		public void DebugFlagLogsUnhandledExceptions()
		{
			IAetherInterface service = app.LogIn();
			string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PocketCloud", "PocketCloudService.log");
			int connectionid, port;
			// Reads the whole log, or gives an empty string while the log does not exist yet.
			Func<string> lines = () => File.Exists(log) ? File.ReadAllText(log) : "";

			service.SetSettings(ISettingsKey.SETTING_DEBUG_FLAG, 1);
			string before = lines();
			// A null uniqueid makes the call fault, and with the debug flag on the service's error
			// handler logs it. WaitUntil polls because the entry may be written after the fault
			// returns, and only text added after before is searched.
			Assert.Throws<FaultException>(() => service.CreateRdpProxy(null, 2000, out connectionid, out port));
			ServiceFixture.WaitUntil(() => lines().Substring(before.Length).Contains("FaultErrorHandler (Unhandled exception from service)"));

			service.SetSettings(ISettingsKey.SETTING_DEBUG_FLAG, 0);
			before = lines();
			Assert.Throws<FaultException>(() => service.CreateRdpProxy(null, 2000, out connectionid, out port));
			// An absence cannot be polled, so a fixed one-second wait comes before checking that
			// nothing was logged.
			System.Threading.Thread.Sleep(1000);
			Assert.Equal(before, lines());
		}

		[Fact]
		public void ConfigureUpdaterSwitchesTheScheduledTask()
		{
			IAetherInterface service = app.Service;
			string task = Path.Combine(fixture.Folder, "tasks", "PocketCloud");
			// Reads the task state file under fixture.Folder, trimmed, or gives an empty string
			// when the file does not exist.
			Func<string> state = () => File.Exists(task) ? File.ReadAllText(task).Trim() : "";

			// Value 0 must disable the task and set DisableAppStartup to 1, and value 1 does the
			// reverse. Both are polled because the change may finish after SetSettings returns.
			service.SetSettings(ISettingsKey.SETTING_CONFIGURE_UPDATER, 0);
			ServiceFixture.WaitUntil(() => state() == "Disabled" && config.ReadSettings("DisableAppStartup") == "1");
			service.SetSettings(ISettingsKey.SETTING_CONFIGURE_UPDATER, 1);
			ServiceFixture.WaitUntil(() => state() == "Enabled" && config.ReadSettings("DisableAppStartup") == "0");
		}
	}
}
