// Stand-in for AetherManagedWrapper, the PocketCloud connection library (sign-in to
// the PocketCloud cloud, presence of the account's devices, tunnels to them and the
// PocketCloud web services), which can't be had. Only the members that the service
// calls. The account, as the cloud would know it, is the text file named by the
// environment variable AETHER_ACCOUNT, one item a line, fields split by '|':
//   device|<uniqueid>|<name>|<ANDROID, IOS, BLACKBERRY or WINDOWS>|<major.minor.build>|<rdp port, 0 = off>|<vnc port, 0 = off>
//   cloudbin|<total bytes>|<used bytes>
// A device is reached at 127.0.0.1 on its port. Web links point at the reserved host
// xacto.invalid. Billing is not rebuilt: every account is unpaid unless a test sets
// AetherWPCWS.Subscription.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AetherHelperLib;
using Microsoft.Win32;

namespace AetherManagedWrapper
{
	public enum LoginType
	{
		LOGINTYPE_NORMAL
	}

	public enum LoginStatus
	{
		LOGINERR_OK,
		LOGINERR_UNKNOWN_ERROR,
		LOGINERR_TIMEDOUT,
		LOGINERR_SERVICE_UNAVAILABLE,
		LOGINERR_INVALID_CREDS,
		LOGINERR_NOT_CONNECTED,
		LOGINERR_AUTHENTICATING,
		LOGINERR_CONNECTING
	}

	public enum LoginState
	{
		LOGIN_STATE_ONLINE,
		LOGIN_STATE_OFFLINE,
		LOGIN_STATE_CONNECTING,
		LOGIN_STATE_CONNECTBASE,
		LOGIN_STATE_LOGIN_SENT,
		LOGIN_STATE_OFFLINE_RETRYING,
		LOGIN_STATE_OFFLINE_PENDING
	}

	public enum PresenceState
	{
		PRESENCE_STATE_ONLINE,
		PRESENCE_STATE_OFFLINE
	}

	public enum ApplicationType
	{
		MOBILE_OS_ANDROID,
		MOBILE_OS_IOS,
		MOBILE_OS_BLACKBERRY,
		COMPUTER_WINDOWS
	}

	public enum ConnStatus
	{
		CONNECT_OK,
		CONNERR_SERVICE_NOT_AVAILABLE,
		CONNERR_REMOTE_UNREGISTERED,
		CONNERR_REMOTE_PROGRAM_DISABLED,
		CONNERR_REMOTE_PROGRAM_NOT_AVAILABLE,
		CONNERR_ASYNCHRONOUS_MSG_TIMEOUT,
		CONNERR_SYNCHRONOUS_MSG_TIMEOUT,
		CONNERR_USER_NOT_AUTHORIZED,
		CONNERR_INVALID_CONNID
	}

	public enum NotificationType
	{
		NOTIFICATION_TYPE_LOGIN,
		NOTIFICATION_TYPE_PRESENCE,
		NOTIFICATION_TYPE_CONNECTION
	}

	public enum XactoType
	{
		XTYPE_MACRO,
		XTYPE_COMPANION
	}

	public enum WPCWSType
	{
		WPCWSTYPE_MACRO,
		WPCWSTYPE_COMPANION
	}

	public delegate void LoginNotifyCallback(LoginNotificationData data);
	public delegate void PresenceNotifyCallback(PresenceNotificationData data);
	public delegate void ConnectionNotifyCallback(ConnectionNotificationData data);

	public class NotificationListener
	{
		internal readonly Delegate callback;

		protected NotificationListener(Delegate callback)
		{
			this.callback = callback;
		}
	}

	public class LoginNotificationListener : NotificationListener
	{
		public LoginNotificationListener(LoginNotifyCallback callback) : base(callback)
		{
		}
	}

	public class PresenceNotificationListener : NotificationListener
	{
		public PresenceNotificationListener(PresenceNotifyCallback callback) : base(callback)
		{
		}
	}

	public class ConnectionNotificationListener : NotificationListener
	{
		public ConnectionNotificationListener(ConnectionNotifyCallback callback) : base(callback)
		{
		}
	}

	public class AetherController
	{
		private static AetherHelper aetherHelper;

		private int vncChoice;
		private int rfbPort;
		private int debugEnable;
		private Dictionary<NotificationType, NotificationListener> listeners = new Dictionary<NotificationType, NotificationListener>();
		private LoginState state = LoginState.LOGIN_STATE_OFFLINE;
		private LoginStatus lastStatus = LoginStatus.LOGINERR_NOT_CONNECTED;
		private string jid = "";
		private string authcode = "";
		private Dictionary<string, PresenceNotificationData> devices = new Dictionary<string, PresenceNotificationData>();
		private CloudbinUsageRecord cloudbin = new CloudbinUsageRecord(0, 0);
		private int lastConnectionId = 0;

		public AetherController(int vncChoice, int rfbPort)
		{
			UpdateVncPort(vncChoice, rfbPort);
		}

		public static void SetAetherHelper(AetherHelper helper)
		{
			aetherHelper = helper;
		}

		public void UpdateVncPort(int vncChoice, int rfbPort)
		{
			this.vncChoice = vncChoice;
			this.rfbPort = rfbPort;
		}

		public void UpdateDebugState()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Talnerel\PocketCloud"))
			{
				debugEnable = (key == null) ? 0 : (int)key.GetValue("DebugEnable", 0);
			}
		}

		public void RegisterNotification(NotificationType type, NotificationListener listener)
		{
			listeners[type] = listener;
		}

		private void Notify(NotificationType type, object data)
		{
			NotificationListener listener;
			if (listeners.TryGetValue(type, out listener))
				listener.callback.DynamicInvoke(data);
		}

		public LoginStatus Login(LoginType type, string user, string token, bool flag)
		{
			state = LoginState.LOGIN_STATE_OFFLINE;
			lastStatus = LoginStatus.LOGINERR_INVALID_CREDS;
			jid = "";
			if (!String.IsNullOrEmpty(user) && !String.IsNullOrEmpty(token))
			{
				ReadAccount();
				state = LoginState.LOGIN_STATE_ONLINE;
				lastStatus = LoginStatus.LOGINERR_OK;
				jid = user + "/PocketCloud";
				authcode = token;
			}

			Notify(NotificationType.NOTIFICATION_TYPE_LOGIN, new LoginNotificationData(lastStatus));
			if (lastStatus == LoginStatus.LOGINERR_OK)
			{
				foreach (PresenceNotificationData device in devices.Values)
					Notify(NotificationType.NOTIFICATION_TYPE_PRESENCE, device);
			}
			return lastStatus;
		}

		private void ReadAccount()
		{
			devices = new Dictionary<string, PresenceNotificationData>();
			cloudbin = new CloudbinUsageRecord(0, 0);
			string file = Environment.GetEnvironmentVariable("AETHER_ACCOUNT");
			if (String.IsNullOrEmpty(file) || !File.Exists(file))
				return;

			foreach (string line in File.ReadAllLines(file))
			{
				string[] fields = line.Split('|');
				if (fields[0] == "device")
				{
					string[] version = fields[4].Split('.');
					ApplicationType apptype = (fields[3] == "WINDOWS") ? ApplicationType.COMPUTER_WINDOWS
						: (ApplicationType)Enum.Parse(typeof(ApplicationType), "MOBILE_OS_" + fields[3]);
					devices[fields[1]] = new PresenceNotificationData(fields[1], fields[2], PresenceState.PRESENCE_STATE_ONLINE,
						new AetherVersionInterface(apptype, Int32.Parse(version[0]), Int32.Parse(version[1]), Int32.Parse(version[2])),
						Int32.Parse(fields[5]), Int32.Parse(fields[6]));
				}
				else if (fields[0] == "cloudbin")
				{
					cloudbin = new CloudbinUsageRecord(UInt64.Parse(fields[1]), UInt64.Parse(fields[2]));
				}
			}
		}

		public void Logout()
		{
			state = LoginState.LOGIN_STATE_OFFLINE;
			lastStatus = LoginStatus.LOGINERR_NOT_CONNECTED;
			jid = "";
			Notify(NotificationType.NOTIFICATION_TYPE_LOGIN, new LoginNotificationData(lastStatus));
		}

		public LoginState GetLoginInfo(out LoginNotificationData data)
		{
			data = new LoginNotificationData(lastStatus);
			return state;
		}

		public void GetLoggedInJid(out string loggedInJid)
		{
			loggedInJid = jid;
		}

		public void UpdateAuthCode(string code)
		{
			authcode = code;
		}

		public ConnStatus CreateRdpProxy(string uniqueid, int timeout_ms, ref int connectionid, ref int portnum)
		{
			return CreateProxy(uniqueid, true, timeout_ms, ref connectionid, ref portnum);
		}

		public ConnStatus CreateVncProxy(string uniqueid, int timeout_ms, ref int connectionid, ref int portnum)
		{
			return CreateProxy(uniqueid, false, timeout_ms, ref connectionid, ref portnum);
		}

		private ConnStatus CreateProxy(string uniqueid, bool rdp, int timeout_ms, ref int connectionid, ref int portnum)
		{
			PresenceNotificationData device;
			if (state != LoginState.LOGIN_STATE_ONLINE)
				return ConnStatus.CONNERR_SERVICE_NOT_AVAILABLE;
			if (!devices.TryGetValue(uniqueid, out device))
				return ConnStatus.CONNERR_REMOTE_UNREGISTERED;
			int port = rdp ? device.rdpPort : device.vncPort;
			if (port == 0)
				return ConnStatus.CONNERR_REMOTE_PROGRAM_DISABLED;

			TcpClient remote = new TcpClient();
			bool connected = false;
			try
			{
				connected = remote.ConnectAsync(IPAddress.Loopback, port).Wait(timeout_ms);
			}
			catch (AggregateException)
			{
			}
			if (!connected)
			{
				remote.Close();
				return ConnStatus.CONNERR_REMOTE_PROGRAM_NOT_AVAILABLE;
			}

			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			portnum = ((IPEndPoint)listener.LocalEndpoint).Port;
			connectionid = ++lastConnectionId;
			Task.Run(() => Relay(listener, remote));
			return ConnStatus.CONNECT_OK;
		}

		private static void Relay(TcpListener listener, TcpClient remote)
		{
			using (remote)
			using (TcpClient client = listener.AcceptTcpClient())
			{
				listener.Stop();
				Task.WaitAny(client.GetStream().CopyToAsync(remote.GetStream()), remote.GetStream().CopyToAsync(client.GetStream()));
			}
		}

		public int GetXactoInstance(XactoType type, ref AetherXacto instance)
		{
			if (state != LoginState.LOGIN_STATE_ONLINE)
				return -1;
			instance = new AetherXacto(cloudbin);
			return 0;
		}

		public int GetWPCWSInstance(WPCWSType type, ref AetherWPCWS instance)
		{
			if (state != LoginState.LOGIN_STATE_ONLINE)
				return -1;
			instance = new AetherWPCWS();
			return 0;
		}

		public int GetCloudbinBrowserLink(string uniqueid, ref string url)
		{
			return GetLink("cloudbin", uniqueid, true, ref url);
		}

		public int GetXactoFileBrowserLink(string uniqueid, ref string url)
		{
			return GetLink("files", uniqueid, devices.ContainsKey(uniqueid), ref url);
		}

		public int GetXactoPremiumPurchaseLink(ref string url)
		{
			return GetLink("premium", jid.Split('/')[0], true, ref url);
		}

		private int GetLink(string page, string id, bool known, ref string url)
		{
			if (state != LoginState.LOGIN_STATE_ONLINE || !known)
				return -1;
			url = "https://xacto.invalid/" + page + "/" + Uri.EscapeDataString(id) + "?auth=" + Uri.EscapeDataString(authcode);
			return 0;
		}
	}
}
