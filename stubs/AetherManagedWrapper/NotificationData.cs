// Stand-in for AetherManagedWrapper (see AetherController.cs): the data that the
// PocketCloud connection library hands to the service.
using System;

namespace AetherManagedWrapper
{
	public class LoginNotificationData
	{
		private LoginStatus status;

		public LoginNotificationData(LoginStatus status)
		{
			this.status = status;
		}

		public LoginStatus GetLoginStatus()
		{
			return status;
		}
	}

	public class PresenceNotificationData
	{
		private string uniqueid;
		private string name;
		private PresenceState state;
		private AetherVersionInterface version;
		internal int rdpPort;
		internal int vncPort;

		public PresenceNotificationData(string uniqueid, string name, PresenceState state, AetherVersionInterface version, int rdpPort, int vncPort)
		{
			this.uniqueid = uniqueid;
			this.name = name;
			this.state = state;
			this.version = version;
			this.rdpPort = rdpPort;
			this.vncPort = vncPort;
		}

		public string GetUniqueId() { return uniqueid; }
		public string GetDeviceName() { return name; }
		public PresenceState GetDeviceState() { return state; }
		public AetherVersionInterface GetClientApplicationVersion() { return version; }
		public bool GetRdpEnabled() { return rdpPort != 0; }
		public bool GetVncEnabled() { return vncPort != 0; }

		// The account file carries no operating system version: it stays blank.
		public OperatingSystemVersionInterface GetClientOSVersion() { return new OperatingSystemVersionInterface(); }
	}

	public class ConnectionNotificationData
	{
	}

	public class AetherVersionInterface
	{
		private ApplicationType type;
		private int major;
		private int minor;
		private int build;

		public AetherVersionInterface(ApplicationType type, int major, int minor, int build)
		{
			this.type = type;
			this.major = major;
			this.minor = minor;
			this.build = build;
		}

		public ApplicationType GetApplicationType() { return type; }
		public int GetMajorVersion() { return major; }
		public int GetMinorVersion() { return minor; }
		public int GetBuildNumber() { return build; }
	}

	public class OperatingSystemVersionInterface
	{
		public int Major() { return 0; }
		public int Minor() { return 0; }
		public int Build() { return 0; }
		public int ServicePackMajor() { return 0; }
		public int ServicePackMinor() { return 0; }
		public int Architecture() { return 0; }
		public int PlatformId() { return 0; }
		public int SuitMask() { return 0; }
		public bool NlaEnabled() { return false; }
	}

	public class CloudbinUsageRecord
	{
		private UInt64 total;
		private UInt64 used;

		public CloudbinUsageRecord(UInt64 total, UInt64 used)
		{
			this.total = total;
			this.used = used;
		}

		public UInt64 GetTotalSize() { return total; }
		public UInt64 GetUsedSize() { return used; }
	}

	public class AetherXacto
	{
		private CloudbinUsageRecord usage;

		public AetherXacto(CloudbinUsageRecord usage)
		{
			this.usage = usage;
		}

		public int GetCloudbinUsage(ref CloudbinUsageRecord record)
		{
			record = usage;
			return 0;
		}
	}

	public class AetherWPCWS
	{
		// Billing is not rebuilt: unpaid, unless a test sets a subscription here.
		public static WPCWSAccountInfo Subscription = null;

		public WPCWSError RegisterUser(WPCWSRegisterRequest request, ref WPCWSAccountInfo info)
		{
			return new WPCWSError(String.IsNullOrEmpty(request.email) ? 1 : 0);
		}

		public WPCWSError GetUserInfo(WPCWSUserInfoRequest request, ref WPCWSAccountInfo info)
		{
			info = Subscription ?? new WPCWSAccountInfo(false, 1, 0);
			return new WPCWSError(0);
		}
	}

	public class WPCWSRegisterRequest
	{
		internal string email;

		public WPCWSRegisterRequest(string clienttype, string devicename, string email, string provider)
		{
			this.email = email;
		}
	}

	public class WPCWSUserInfoRequest
	{
		public WPCWSUserInfoRequest(string email, string provider)
		{
		}
	}

	public class WPCWSAccountInfo
	{
		private bool subscribed;
		private UInt32 computercount;
		private long enddate;

		public WPCWSAccountInfo(bool subscribed, UInt32 computercount, long enddate)
		{
			this.subscribed = subscribed;
			this.computercount = computercount;
			this.enddate = enddate;
		}

		public bool GetSubscribed() { return subscribed; }
		public UInt32 ComputerCount() { return computercount; }
		public long GetSubscriptionEnddate() { return enddate; }
	}

	public class WPCWSError
	{
		private int code;

		public WPCWSError(int code)
		{
			this.code = code;
		}

		public int GetCode() { return code; }
	}
}
