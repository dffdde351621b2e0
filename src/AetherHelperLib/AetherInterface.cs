/*
 * Declares the duplex WCF contract between the client app and the background service.
 * IAetherInterface carries the app's requests: sign-in, storage figures, tunnels to devices, web
 * links and settings. IAetherCallbacks carries what the service pushes back, which is login
 * results and device presence. The enums and the two DataContract classes are the types that cross
 * this channel. DataContractSerializer sends enum values and DataMember fields by name, so
 * renaming one breaks a peer built against the old name.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace AetherHelperLib
{
	/// <summary>
	/// CallbackContract makes the contract duplex: a client opens its session with an object
	/// implementing IAetherCallbacks, which the service later calls to push notifications.
	/// </summary>
	[ServiceContract(CallbackContract = typeof(IAetherCallbacks))]
	public interface IAetherInterface
	{
		/// <summary>
		/// The login outcome is returned here and is also pushed to the caller's NotifyLogin, so a
		/// client sees it twice, as the tests check.
		/// </summary>
		[OperationContract]
		ILoginStatus Login(String username, String access_token, String refresh_token);

		[OperationContract]
		bool IsRunning();

		[OperationContract]
		bool Logout();

		[OperationContract]
		ILoginState GetLoginState(out String username);

		[OperationContract]
		void GetCloudbinStorage(out UInt64 totalspace, out UInt64 usedspace);

		/// <summary>
		/// On CONNECT_OK, portnum is a loopback port; bytes the caller sends there are relayed to
		/// the device named by uniqueid, and connectionid numbers the tunnel.
		/// </summary>
		[OperationContract]
		IConnectionStatus CreateRdpProxy(string uniqueid, int timeout_ms, out int connectionid, out int portnum);

		[OperationContract]
		IConnectionStatus CreateVncProxy(string uniqueid, int timeout_ms, out int connectionid, out int portnum);

		[OperationContract]
		void GetPremiumInfo(out bool subscribed, out UInt32 computercount, out string expirationdate);

		/// <summary>
		/// Returns 0 with url set when the link can be built and -1 otherwise, as the tests check;
		/// GetPremiumPurchaseLink uses the same codes.
		/// </summary>
		[OperationContract]
		int GetXactoLink(string uniqueid, out string url);

		[OperationContract]
		int GetPremiumPurchaseLink(out string url);

		/// <summary>
		/// The tests expect the data to be written only when filepath lies in the service's cache
		/// folder; any other path leaves no file.
		/// </summary>
		[OperationContract]
		void SaveToFile(string filepath, string data);

		[OperationContract]
		void RefreshPresence();

		[OperationContract]
		void DisableFirstTimeLaunchFlag();

		/// <summary>
		/// Each key maps to one integer; setting SETTING_VNC_PORT to 0 is also stored as VncChoice
		/// 0, as the tests check.
		/// </summary>
		[OperationContract]
		void SetSettings(ISettingsKey key, int value);

		[OperationContract]
		int GetSettings(ISettingsKey key);
	}

	public interface IAetherCallbacks
	{
		/// <summary>
		/// One-way: the service sends the notification without waiting for a reply, and an error
		/// the client raises while handling it is not returned to the service.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void NotifyLogin(ILoginStatus status);

		[OperationContract(IsOneWay = true)]
		void NotifyPresence(string uniqueid, string devicename, IPresenceState state, IApplicationVersion version, IClientOSVersion osversion, bool rdpenabled, bool vncenabled);
	}

	public enum ILoginStatus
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

	public enum ILoginState
	{
		LOGIN_STATE_ONLINE,
		LOGIN_STATE_OFFLINE,
		LOGIN_STATE_CONNECTING,
		LOGIN_STATE_CONNECTBASE,
		LOGIN_STATE_LOGIN_SENT,
		LOGIN_STATE_OFFLINE_RETRYING,
		LOGIN_STATE_OFFLINE_PENDING
	}

	public enum IPresenceState
	{
		PRESENCE_STATE_ONLINE,
		PRESENCE_STATE_OFFLINE
	}

	/// <summary>
	/// UNKNOWN is the zero value, so an IApplicationVersion whose Type was never set reads as
	/// UNKNOWN.
	/// </summary>
	public enum IApplicationType
	{
		UNKNOWN,
		MOBILE_OS_ANDROID,
		MOBILE_OS_IOS,
		MOBILE_OS_BLACKBERRY,
		COMPUTER_WINDOWS
	}

	public enum IConnectionStatus
	{
		CONNECT_OK,
		CONNERR_UNKNOWN,
		CONNERR_SERVICE_NOT_AVAILABLE,
		CONNERR_REMOTE_UNREGISTERED,
		CONNERR_REMOTE_PROGRAM_DISABLED,
		CONNERR_REMOTE_PROGRAM_NOT_AVAILABLE,
		CONNERR_ASYNCHRONOUS_MSG_TIMEOUT,
		CONNERR_SYNCHRONOUS_MSG_TIMEOUT,
		CONNERR_USER_NOT_AUTHORIZED,
		CONNERR_INVALID_CONNID
	}

	public enum ISettingsKey
	{
		SETTING_LOGIN_STARTUP,
		SETTING_VNC_PORT,
		SETTING_RDP_PORT,
		SETTING_RFB_PORT,
		SETTING_DISABLE_SLEEP,
		SETTING_DEBUG_FLAG,
		SETTING_CONFIGURE_UPDATER,
		SETTING_CONFIGURE_AGENT
	}

	/// <summary>
	/// Only fields marked DataMember are serialized; an instance carries the application version
	/// reported for a device in NotifyPresence.
	/// </summary>
	[DataContract]
	public class IApplicationVersion
	{
		[DataMember] public int Major;
		[DataMember] public int Minor;
		[DataMember] public int Build;
		[DataMember] public IApplicationType Type;
	}

	[DataContract]
	public class IClientOSVersion
	{
		[DataMember] public int Major;
		[DataMember] public int Minor;
		[DataMember] public int Build;
		[DataMember] public int ServicePackMajor;
		[DataMember] public int ServicePackMinor;
		[DataMember] public int Architecture;
		[DataMember] public int PlatformId;
		[DataMember] public int SuiteMask;
		[DataMember] public bool NlaEnabled;
	}

	public class AetherHelper
	{
		/// <summary>
		/// The delegate hands back an IAetherCallbacks through its out parameter; the constructor
		/// only stores it.
		/// </summary>
		public delegate void CallbackInterface(out IAetherCallbacks callback);

		private CallbackInterface callbackInterface;

		public AetherHelper(CallbackInterface callback)
		{
			callbackInterface = callback;
		}
	}
}
