  /*
   * Bridges a client application to a shared native controller over a duplex WCF contract, and
   * relays the controller's login and presence notifications back to the client. All state is
   * static: one controller, the current client callback channel, a table of online devices and a
   * cached login state. The controller is created once, by the constructor or by InitService,
   * whichever runs first, and every other member dereferences it. InitService runs the startup
   * path, and the public contract methods serve the connected client. Credentials are stored
   * through AppConfiguration. When the controller rejects a stored access token, a new one is
   * fetched with the stored refresh token and the login is retried.
   */
  using System;
  using System.Collections;
  using System.Collections.ObjectModel;
  using System.Windows.Forms;
  using AetherHelperLib;
  using AetherManagedWrapper;
  using Microsoft.Win32;
using System.Collections.Generic;
  using System.Text;
  using System.ServiceModel;
  using System.ServiceModel.Activation;
  using System.ServiceModel.Configuration;
  using System.ServiceModel.Description;
  using System.ServiceModel.Dispatcher;
  using System.ServiceModel.Security;
  using System.ServiceModel.Channels;
  using System.Reflection;
  using System.CodeDom.Compiler;
  using System.Net;
  using System.IO;
  using System.Security.AccessControl;
  using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using PocketCloudAgent;
using PocketCloudCommonCode;
using PocketCloudService;

namespace AetherServiceLib
{
    /// <summary>
    /// One service object serves every client, and Reentrant lets an operation call out to the
    /// client's callback channel and receive the reply while the instance lock is released.
    /// </summary>
    [ServiceBehavior( ConcurrencyMode = ConcurrencyMode.Reentrant, InstanceContextMode = InstanceContextMode.Single)]
    public class AetherInterfaceImpl : IAetherInterface, IServiceBehavior
    {
        /// <summary>
        /// Shared by every instance and static method. It is null until the constructor or
        /// InitService creates it, and both of them skip creation if it already exists.
        /// </summary>
        private static AetherController controller = null;

	/// <summary>
	/// Settings store used for persisted values. The stored credentials are "Username",
	/// "ConnString" and "RefreshString", and the VNC, startup and sleep preferences are kept under
	/// their own keys.
	/// </summary>
	private static AppConfiguration appconfig = new AppConfiguration();

        /// <summary>
        /// Maps a device unique id to its last DeviceInfo. PresenceNotifyCallback keeps only online
        /// devices here, and the table is emptied on logout and on failed logins.
        /// PresenceNotifyCallback and SendNotification take SyncRoot around their access.
        /// </summary>
        private static Hashtable deviceinfo_list = new Hashtable();
        /// <summary>
        /// Snapshot of one presence notification. SendNotification uses it to replay a device to a
        /// client without waiting for the controller to announce it again.
        /// </summary>
        private class DeviceInfo
        {
            public string deviceid;
            public string devicename;
            public IPresenceState devicestate;
            public IApplicationVersion deviceversion;
            public IClientOSVersion osversion;
            public bool rdpenabled;
            public bool vncenabled;

            public DeviceInfo(string id, string name, IPresenceState state, IApplicationVersion version, IClientOSVersion os_ver, bool rdp, bool vnc)
            {
                deviceid = id;
                devicename = name;
                devicestate = state;
                deviceversion = version;
                rdpenabled = rdp;
                vncenabled = vnc;
                osversion = os_ver;
            }
        };

        /// <summary>
        /// Client callback channels. UpdateCallback clears the list and adds the caller's channel,
        /// so the list holds at most the latest caller. AetherCallback expects exactly one entry.
        /// </summary>
        private static List<IAetherCallbacks> callbackList = new List<IAetherCallbacks>();
        /// <summary>
        /// Cached login state. Successful logins set it to ONLINE and failures set it to OFFLINE.
        /// RegisterUserWithXacto, GetPremiumInfo, GetXactoLink and GetPremiumPurchaseLink do
        /// nothing unless it is ONLINE.
        /// </summary>
        private static LoginState currentLoginState = LoginState.LOGIN_STATE_CONNECTING;
        /// <summary>
        /// Set by InitService when startup login is turned off. It is cleared each time a login
        /// status is pushed to a callback, and while it is set GetLoginState reports OFFLINE for
        /// any state other than online.
        /// </summary>
        private static bool isAutoLoginDisabled = false;
        /// <summary>
        /// Serializes appends to the log file from concurrent tasks and callbacks.
        /// </summary>
        private static object logLock = new object();

        /// <summary>
        /// Target of GetObjectFromJson for the token endpoint's JSON reply. Only access_token is
        /// read by this class.
        /// </summary>
        public class OAuthTokenInfo
        {
            public string access_token;
            public int expires_in;
            public string token_type;
        }

        public static bool IsAutoLoginDisabled
        {
            set { isAutoLoginDisabled = value; }
            get { return isAutoLoginDisabled; }
        }

        /// <summary>
        /// The auto-login flag is reset inside the per-callback delegate, so it stays set when no
        /// callback is registered. An exception from one callback ends the ForEach, the remaining
        /// callbacks are skipped, and the exception is swallowed.
        /// </summary>
        public void NotifyApplicationCallbacks(ILoginStatus status)
        {
		try
		{
			LogMessage("LoginNotifyCallback - Trying to notify application");
			try
			{
                            callbackList.ForEach(delegate(IAetherCallbacks callback)
                            {
                                IsAutoLoginDisabled = false;
                                callback.NotifyLogin(status);
                            });
			}catch (Exception) { /* Application died, no need to invoke the event anymore */ }
		}
		catch (Exception e)
		{
			LogMessage("LoginNotifyCallback Exception#1- " + e.Message);
		}

        }

 	/// <summary>
 	/// Handles the controller's login result in three branches. Invalid credentials start a
 	/// background refresh and return early without telling the client. Any other error is
 	/// forwarded, the device table is cleared and the state goes OFFLINE. Success is forwarded and
 	/// the state goes ONLINE.
 	/// </summary>
 	public void LoginNotifyCallback(LoginNotificationData data)
 	{
		try
		{
			// Runs on a separate task because it performs an HTTP token request and a controller
			// login. The client hears LOGINERR_INVALID_CREDS only if RefreshLogin returns nonzero,
			// and then the controller is logged out and the device table is cleared.
			Action<Object> action = (Object obj) => 
			{
				LogMessage("LoginNotifyCallback - Invoking RefreshLogin()");
				int refresh_status = RefreshLogin(appconfig.ReadSettings("Username"), appconfig.ReadSettings("RefreshString"));
				if(refresh_status != 0)
				{
					LogMessage("LoginNotifyCallback - Invoking application callback(LOGINERR_INVALID_CREDS)");
					NotifyApplicationCallbacks(ILoginStatus.LOGINERR_INVALID_CREDS);

					LogMessage("LoginNotifyCallback - No need to retry logging out");
					controller.Logout();
					deviceinfo_list.Clear();
				}
			};
			
			// The return in this branch keeps the generic error branch below from also reporting
			// invalid credentials to the client.
			if (data.GetLoginStatus() == LoginStatus.LOGINERR_INVALID_CREDS)
			{
				LogMessage("LoginNotifyCallback - LOGINERR_INVALID_CREDS");
				Task task1 = new Task(action, null);
			        task1.Start();
				currentLoginState = LoginState.LOGIN_STATE_OFFLINE;
				return;
			}
			
			if (data.GetLoginStatus() != LoginStatus.LOGINERR_OK)
			{	
				NotifyApplicationCallbacks(ConvertStatus(data.GetLoginStatus()));

			        LogMessage("LoginNotifyCallback - Clearing current device list");
				deviceinfo_list.Clear();
				currentLoginState = LoginState.LOGIN_STATE_OFFLINE;
			}
			
			if (data.GetLoginStatus() == LoginStatus.LOGINERR_OK)
			{
				NotifyApplicationCallbacks(ConvertStatus(data.GetLoginStatus()));
				currentLoginState = LoginState.LOGIN_STATE_ONLINE;
			}
		}
		catch (Exception e)
		{
			LogMessage("LoginNotifyCallback Exception#2- " + e.Message);
		}
 	}

 	/// <summary>
 	/// Converts the notification values once, then updates the table. An online device is inserted
 	/// or replaced under its unique id, and any other state removes the entry. The same converted
 	/// values are then forwarded to the client, so the client also sees devices going offline.
 	/// </summary>
 	public void PresenceNotifyCallback(PresenceNotificationData data)
 	{
            // These conversions run before the try block, so an exception here ends the callback
            // before the table or the client is touched.
            IPresenceState devicestate = ConvertPresenceState(data.GetDeviceState());
            IApplicationVersion version = ConvertVersion(data.GetClientApplicationVersion());
	    IClientOSVersion os_version = ConvertOSVersion(data.GetClientOSVersion());
            try
            {
                if (devicestate == IPresenceState.PRESENCE_STATE_ONLINE)
                {
                    lock (deviceinfo_list.SyncRoot)
                    {
                        deviceinfo_list[data.GetUniqueId()] = new DeviceInfo(data.GetUniqueId(), data.GetDeviceName(), devicestate, version,
                            os_version, data.GetRdpEnabled(), data.GetVncEnabled());
                    }
                }
                else
                {
                    lock (deviceinfo_list.SyncRoot)
                    {
                        deviceinfo_list.Remove(data.GetUniqueId());
                    }
                }
            }
            catch
            {
            }

            // notify client after our processing to create/remove the device from list
            try
            {
                    callbackList.ForEach(delegate(IAetherCallbacks callback)
                    {
                	    // Offline devices are forwarded as well, although they were just removed
                	    // from the table, so the client can drop them from its own list.
                	    callback.NotifyPresence(data.GetUniqueId(), 
				    	data.GetDeviceName(), 
					devicestate, 
					version, 
					os_version, 
					data.GetRdpEnabled(),
					data.GetVncEnabled());
                  });
            }
            catch (Exception) { /* Application died, no need to invoke the event anymore */ }
    	}

 	public void ConnectionNotifyCallback(ConnectionNotificationData data)
 	{
	}

        /// <summary>
        /// Handed to AetherHelper in the constructor and returns the current client channel. With
        /// an empty callbackList the index throws ArgumentOutOfRangeException.
        /// </summary>
        public void AetherCallback(out IAetherCallbacks callback)
        {
            Debug.Assert(callbackList.Count == 1, "More than one instance");
            callback = callbackList[0];
        }


        /// <summary>
        /// Maps the stored choice to 1 only for the value 1. An empty or missing value gives 0, and
        /// other numbers such as "2" also give 0. Non-numeric text makes Int16.Parse throw
        /// FormatException, which is not caught here.
        /// </summary>
        public static int GetVncChoiceFromConfigFile()
        {
            string val = appconfig.ReadSettings("VncChoice");
            if (string.IsNullOrEmpty(val))
                return 0; /* default to USE_RFB_SERVER */

            if (Int16.Parse(val) == 1)
                return 1; /* USE_VNC_PORT */

            return 0;
        }

	/// <summary>
	/// Reads the debug flag from the registry on every call, so switching it takes effect at once.
	/// When the flag is 1, a line stamped with the local time is appended under
	/// CommonApplicationData. Registry and file errors are swallowed.
	/// </summary>
	public static void LogMessage(string message)
	{
		try
		{
			if (Utility.GetDWORDFromRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud", "DebugEnable", 0) == 1)
				lock (logLock)
					File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PocketCloud", "PocketCloudService.log"),
						DateTime.Now + " " + message + Environment.NewLine);
		}
		catch
		{
		}
	}


        /// <summary>
        /// Order matters: settings are migrated first, the controller must exist before
        /// UpdateDebugState, and the helper and the three notification listeners are registered
        /// afterwards. A migration failure is ignored.
        /// </summary>
        public AetherInterfaceImpl()
        {
            try
            {
                MigrateRegistrySettings();
            }
            catch
            {
            }

            if (controller == null)
            {
		// The port comes back as a string and Int32.Parse converts it. A non-numeric stored
		// VncPort therefore throws out of the constructor.
		string rfbport = GetInitialRightVncPort();
                controller = new AetherController(GetVncChoiceFromConfigFile(), Int32.Parse(rfbport));
            }
            

            /* After initializing, enable/disable debug-logging in the controller 
               based on the current registry settings */
            controller.UpdateDebugState();

            AetherController.SetAetherHelper(new AetherHelper(new AetherHelper.CallbackInterface(AetherCallback)));
            controller.RegisterNotification(NotificationType.NOTIFICATION_TYPE_LOGIN, 
            	 new LoginNotificationListener(new LoginNotifyCallback(LoginNotifyCallback)));
            controller.RegisterNotification(NotificationType.NOTIFICATION_TYPE_PRESENCE, 
            	 new PresenceNotificationListener(new PresenceNotifyCallback(PresenceNotifyCallback)));
            controller.RegisterNotification(NotificationType.NOTIFICATION_TYPE_CONNECTION,
            	 new ConnectionNotificationListener(new ConnectionNotifyCallback(ConnectionNotifyCallback)));
        }


	/// <summary>
	/// Creates the data folder under CommonApplicationData if needed, records its path in the
	/// registry and returns it. Any failure returns "", and callers then combine file names with an
	/// empty folder.
	/// </summary>
	public static string CreateCachePath()
	{
		try
		{
			String CachePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			CachePath = Path.Combine(CachePath, "PocketCloud");

			if (!Directory.Exists(CachePath))
				Directory.CreateDirectory(CachePath);

			Utility.SetStringToRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud\", "CachePath", CachePath);
			return CachePath;
		}
		catch
		{
		}
		return "";

	}

  	/// <summary>
  	/// Startup sequence: migrate settings, prepare the data folder and file permissions, create the
  	/// controller, apply the debug state, log the version and apply the sleep setting. It then
  	/// either stops because startup login is off, or logs in with the stored credentials.
  	/// </summary>
  	public static void InitService()
 	{
             try
             {
                 MigrateRegistrySettings();
             }
             catch
             {
             }

                string CachePath = CreateCachePath();
		// Path.Combine with an empty folder from a failed CreateCachePath yields just the file
		// name. GrantAccess ignores its own failures.
		GrantAccess(Path.Combine(CachePath, "PocketCloudComputers.dat"));

		if (controller == null)
		{
			string rfbport = GetInitialRightVncPort();
			controller = new AetherController(GetVncChoiceFromConfigFile(), Int32.Parse(rfbport));
		}
            	
		/* After initializing, enable/disable debug-logging in the controller 
               	   based on the current registry settings */
            	controller.UpdateDebugState();
	   	
		LogMessage("PocketCloud Service Initializing - v" + PocketCloudVersion.version);

            DisableSleepIfConfigured();

            //Override filebrowser file-Sharing to ON; we don't allow it to be set from anywhere
            appconfig.WriteSettings("EnableFileBrowser", "1");

            // An unset value defaults to 1, so auto-login happens unless it was explicitly turned
            // off.
            int startuptype = appconfig.ReadSettingsInteger("StartupType", 1);
            
            if (startuptype == 0)
            {
                // Returns before any login attempt, and GetLoginState will report OFFLINE until a
                // login status reaches a client.
                IsAutoLoginDisabled = true;
                return;
            }
             
		string username = appconfig.ReadSettings("Username");
		string connstring = appconfig.ReadSettings("ConnString");
		// A login is attempted only when both stored values are non-null.
		if (username != null && connstring != null)
		    {
                        LoginStatus status = controller.Login(LoginType.LOGINTYPE_NORMAL, username, connstring, true);
			if (status != LoginStatus.LOGINERR_OK)
			{				
				// The result is not checked. On success RefreshLogin itself stores the new token
				// and marks the state ONLINE.
				RefreshLogin(username, appconfig.ReadSettings("RefreshString"));
			}
			else
			{
				InitializeFirstTimeUse();
			}
		}
        }

        /// <summary>
        /// Acts only on AC power with a nonzero DisableSleep setting. It never turns sleep back on;
        /// DisableSystemSleep does that.
        /// </summary>
        public static void DisableSleepIfConfigured()
        {
            try
            {
                //only when power is connected, sleep should be disabled
                if (SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online)
                {
                    int disablesleep = appconfig.ReadSettingsInteger("DisableSleep", 0);
                    if (disablesleep != 0)
                    {
                        SleepManager.DisableAutoSleep();
                    }
                }
                else
                    LogMessage("DisableSleepIfConfigured: Power is not connected");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds an allow rule granting FullControl to the Everyone well-known SID, inherited by
        /// child objects and containers. NoPropagateInherit limits the inheritance to immediate
        /// children. Errors are ignored.
        /// </summary>
        private static void GrantAccess(string fullPath)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(fullPath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
            }
            catch {}
        }

        /// <summary>
        /// Exchanges a refresh token for an access token at the OAuth 2.0 token endpoint. It
        /// returns the parsed reply, or null if the request or the parsing throws.
        /// </summary>
        public static OAuthTokenInfo GetOAuthToken(string refreshcode)
        {
            // Form body for the refresh_token grant type. The refresh code is concatenated into it
            // as is.
            String postOutputString = "refresh_token=" + refreshcode + "&client_id=YOUR_CLIENT_ID.apps.googleusercontent.com&client_secret=YOUR_CLIENT_SECRET&grant_type=refresh_token";

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create("https://accounts.google.com/o/oauth2/token");
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/x-www-form-urlencoded";

            UTF8Encoding encoding = new UTF8Encoding();
            byte[] postByteArray = encoding.GetBytes(postOutputString);

            Stream requestStream = null;
            // A failure while writing the body is swallowed, and the response is still requested
            // below, where a failure turns into a null result.
            try
            {
                httpRequest.ContentLength = postByteArray.Length;
                requestStream = httpRequest.GetRequestStream();
                requestStream.Write(postByteArray, 0, postByteArray.Length);
            }
            catch
            {
            }

            try
            {
                HttpWebResponse webResponse = (HttpWebResponse)httpRequest.GetResponse();
                Stream response = webResponse.GetResponseStream();

                StreamReader streamReader = new StreamReader(response);
                String output = streamReader.ReadToEnd();

                object infoObj = new OAuthTokenInfo();
                // GetObjectFromJson fills the instance passed by reference, which is then cast
                // back to OAuthTokenInfo.
                AppConfiguration.GetObjectFromJson(output, ref infoObj);
                return (OAuthTokenInfo)infoObj;
            }
            catch
            {
            }

            return null;
        }

	/// <summary>
	/// Returns 0 when a new access token was obtained and the controller accepted it. It returns -1
	/// for a null token, a rejected login or an exception.
	/// </summary>
	public static int RefreshLogin(String username, String refreshcode)
        {
		try
		{
			LogMessage("RefreshLogin - username: " + username);
                        OAuthTokenInfo info = GetOAuthToken(refreshcode);
                        if (info != null)
                        {
				LoginStatus status = controller.Login(LoginType.LOGINTYPE_NORMAL, username, info.access_token, true);
				if (status == LoginStatus.LOGINERR_OK)
				{				
					// Only a successful login persists the values: the username, the fresh access
					// token and the unchanged refresh code. The user registration then runs in the
					// background.
					appconfig.WriteSettings("Username", username);
					appconfig.WriteSettings("ConnString", info.access_token);
					appconfig.WriteSettings("RefreshString", refreshcode);

					currentLoginState = LoginState.LOGIN_STATE_ONLINE;
					StartRegisterUserTask();
					return 0;
				}
			}
		}
		catch (Exception e)
		{
			LogMessage("RefreshLogin Exception#2- " + e.Message);
		}

		return -1;
	}



 	/// <summary>
 	/// Copies the controller's version fields into the contract type. The application type is
 	/// mapped through ConvertAppType.
 	/// </summary>
 	private IApplicationVersion ConvertVersion(AetherVersionInterface value)
 	{
 		IApplicationVersion version = new IApplicationVersion();
		version.Build = value.GetBuildNumber();
		version.Major = value.GetMajorVersion();
		version.Minor = value.GetMinorVersion();
		version.Type = ConvertAppType(value.GetApplicationType());
		return version;
 	}

 	/// <summary>
 	/// The getters are read in order, and the first one that throws ends the copying. Fields
 	/// already set keep their values and the rest stay at the defaults of the new object.
 	/// </summary>
 	private IClientOSVersion ConvertOSVersion(OperatingSystemVersionInterface value)
 	{
            IClientOSVersion version = new IClientOSVersion();
            try
            {
                version.Major = value.Major();
                version.Minor = value.Minor();
                version.Build = value.Build();
                version.ServicePackMajor = value.ServicePackMajor();
                version.ServicePackMinor = value.ServicePackMinor();
                version.Architecture = value.Architecture();
                version.PlatformId = value.PlatformId();
                version.SuiteMask = value.SuitMask();
                version.NlaEnabled = value.NlaEnabled();
            }
            catch
            {
            }

            return version;
 	}

 	/// <summary>
 	/// Any application type not listed, including values added to the controller's enum later, maps
 	/// to UNKNOWN.
 	/// </summary>
 	private IApplicationType ConvertAppType(ApplicationType type)
 	{
             switch(type)
            {
                case ApplicationType.MOBILE_OS_ANDROID:
                    return IApplicationType.MOBILE_OS_ANDROID;

                case ApplicationType.MOBILE_OS_BLACKBERRY:
                    return IApplicationType.MOBILE_OS_BLACKBERRY;
                
		case ApplicationType.MOBILE_OS_IOS:
                    return IApplicationType.MOBILE_OS_IOS;

                case ApplicationType.COMPUTER_WINDOWS:
                    return IApplicationType.COMPUTER_WINDOWS;

                default:
                    return IApplicationType.UNKNOWN;
            }
 	}

 	/// <summary>
 	/// Every state other than online is reported as offline.
 	/// </summary>
 	private IPresenceState ConvertPresenceState(PresenceState state)
 	{
 		return (state == PresenceState.PRESENCE_STATE_ONLINE) ? IPresenceState.PRESENCE_STATE_ONLINE : IPresenceState.PRESENCE_STATE_OFFLINE;
 	}

 	/// <summary>
 	/// Statuses not listed fall through to CONNECTING, the same result as the CONNECTING case.
 	/// </summary>
 	private ILoginStatus ConvertStatus(LoginStatus status)
 	{
 		switch(status)
 		{
			case LoginStatus.LOGINERR_UNKNOWN_ERROR:
 				return ILoginStatus.LOGINERR_UNKNOWN_ERROR;
 			
			case LoginStatus.LOGINERR_TIMEDOUT:
 				return ILoginStatus.LOGINERR_TIMEDOUT;
 			
			case LoginStatus.LOGINERR_SERVICE_UNAVAILABLE:
 				return ILoginStatus.LOGINERR_SERVICE_UNAVAILABLE;


			case LoginStatus.LOGINERR_INVALID_CREDS:
 				return ILoginStatus.LOGINERR_INVALID_CREDS;


			case LoginStatus.LOGINERR_NOT_CONNECTED:
 				return ILoginStatus.LOGINERR_NOT_CONNECTED;


			case LoginStatus.LOGINERR_OK:
 				return ILoginStatus.LOGINERR_OK;
  			
			case LoginStatus.LOGINERR_AUTHENTICATING:
 				return ILoginStatus.LOGINERR_AUTHENTICATING;

			case LoginStatus.LOGINERR_CONNECTING:
 				return ILoginStatus.LOGINERR_CONNECTING;
 				
			default:
 				return ILoginStatus.LOGINERR_CONNECTING;
 		}
 	}

	/// <summary>
	/// States not listed map to CONNECTING.
	/// </summary>
	private ILoginState ConvertLoginState(LoginState state)
	{
 		switch(state)
 		{
			case LoginState.LOGIN_STATE_ONLINE:
 				return ILoginState.LOGIN_STATE_ONLINE;			

			case LoginState.LOGIN_STATE_OFFLINE:
 				return ILoginState.LOGIN_STATE_OFFLINE;			

			case LoginState.LOGIN_STATE_CONNECTING:
 				return ILoginState.LOGIN_STATE_CONNECTING;				
			
			case LoginState.LOGIN_STATE_CONNECTBASE:
 				return ILoginState.LOGIN_STATE_CONNECTBASE;			

			case LoginState.LOGIN_STATE_LOGIN_SENT:
 				return ILoginState.LOGIN_STATE_LOGIN_SENT;			

			case LoginState.LOGIN_STATE_OFFLINE_RETRYING:
 				return ILoginState.LOGIN_STATE_OFFLINE_RETRYING;			

			case LoginState.LOGIN_STATE_OFFLINE_PENDING:
 				return ILoginState.LOGIN_STATE_OFFLINE_PENDING;			

			default:
 				return ILoginState.LOGIN_STATE_CONNECTING;
 		}
	}
 	
 	/// <summary>
 	/// Statuses not listed, including any later additions, map to CONNERR_UNKNOWN.
 	/// </summary>
 	private IConnectionStatus ConvertConnectionStatus(ConnStatus status)
 	{
 		switch(status)
 		{
			case ConnStatus.CONNECT_OK:
 				return IConnectionStatus.CONNECT_OK;
 			
			case ConnStatus.CONNERR_REMOTE_PROGRAM_NOT_AVAILABLE:
 				return IConnectionStatus.CONNERR_REMOTE_PROGRAM_NOT_AVAILABLE;
 			
			case ConnStatus.CONNERR_SERVICE_NOT_AVAILABLE:
 				return IConnectionStatus.CONNERR_SERVICE_NOT_AVAILABLE;


			case ConnStatus.CONNERR_REMOTE_PROGRAM_DISABLED:
 				return IConnectionStatus.CONNERR_REMOTE_PROGRAM_DISABLED;


			case ConnStatus.CONNERR_ASYNCHRONOUS_MSG_TIMEOUT:
 				return IConnectionStatus.CONNERR_ASYNCHRONOUS_MSG_TIMEOUT;

			case ConnStatus.CONNERR_SYNCHRONOUS_MSG_TIMEOUT:
 				return IConnectionStatus.CONNERR_SYNCHRONOUS_MSG_TIMEOUT;

			case ConnStatus.CONNERR_USER_NOT_AUTHORIZED:
 				return IConnectionStatus.CONNERR_USER_NOT_AUTHORIZED;
 				
			case ConnStatus.CONNERR_INVALID_CONNID:
 				return IConnectionStatus.CONNERR_INVALID_CONNID;
  			
			case ConnStatus.CONNERR_REMOTE_UNREGISTERED:
 				return IConnectionStatus.CONNERR_REMOTE_UNREGISTERED;
 			
			default:
 				return IConnectionStatus.CONNERR_UNKNOWN;
  		}
 	}

	/// <summary>
	/// Makes the calling client the only callback target. Most public operations call it first.
	/// Outside a WCF operation OperationContext.Current is null, so the Add throws, the exception
	/// is caught and the list stays empty.
	/// </summary>
	private void UpdateCallback()
	{
		try
		{
		    callbackList.Clear();
		}
		catch
		{}

		try
		{
		    IAetherCallbacks callback = OperationContext.Current.GetCallbackChannel<IAetherCallbacks>();
		    callbackList.Add(callback);
		}
		catch
		{}
	}

	/// <summary>
	/// The device table is cleared before logging in. On success, first-time setup runs, the three
	/// credentials are stored, the state goes ONLINE and user registration runs synchronously. On
	/// invalid credentials the stored refresh token gets one more try.
	/// </summary>
	public ILoginStatus Login(String username, String access_token, String refresh_token)
	{
		UpdateCallback();
            deviceinfo_list.Clear();
	    LoginStatus status = controller.Login(LoginType.LOGINTYPE_NORMAL, username, access_token, false);

            if (status == LoginStatus.LOGINERR_OK)
            {
             	InitializeFirstTimeUse();	

                appconfig.WriteSettings("Username", username);
			    appconfig.WriteSettings("ConnString", access_token);
			    appconfig.WriteSettings("RefreshString", refresh_token);

                currentLoginState = LoginState.LOGIN_STATE_ONLINE;
                RegisterUserWithXacto();
            }
            else
            {
	    	currentLoginState = LoginState.LOGIN_STATE_OFFLINE;
                if (status == LoginStatus.LOGINERR_INVALID_CREDS)
                {
					// This uses the stored RefreshString, not the refresh_token argument, and a
					// successful refresh is reported to the caller as LOGINERR_OK.
					if(RefreshLogin(username, appconfig.ReadSettings("RefreshString")) == 0)
						status = LoginStatus.LOGINERR_OK;
                }
            }

            return ConvertStatus(status);
	}

    /// <summary>
    /// Always returns true. Its only effect is registering the caller's callback channel.
    /// </summary>
    public bool IsRunning()
    {
        UpdateCallback();

        return true;
    }

	/// <summary>
	/// Returns at once. The controller logout and the clearing of the table happen on a background
	/// task, and currentLoginState is not changed here.
	/// </summary>
	public bool Logout()
	{
		UpdateCallback();
        Task.Factory.StartNew(() => 
        {
            controller.Logout();
            deviceinfo_list.Clear();
        });
		
		return true;
	}

	/// <summary>
	/// A positive port selects choice 1 and is stored: 5901 stores "1" and "5901", then calls
	/// UpdateVncPort(1, 5901). Zero or a negative value stores "0" and an empty port, and the
	/// controller gets state 0 with the port from the registry.
	/// </summary>
	private void SetVncPort(int port)
	{
		try
		{
			int state = 0;
			if (port > 0)
			{
				state = 1; /* USE_VNC_PORT */
				appconfig.WriteSettings("VncChoice", "1");
				appconfig.WriteSettings("VncPort", port.ToString());
			}
			else
			{
				/* Use default port */
				appconfig.WriteSettings("VncChoice", "0");
				appconfig.WriteSettings("VncPort", "");
				port = Utility.GetTalnerelVncPortFromRegistry();
			}
			controller.UpdateVncPort(state, port);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Returns the stored VncPort, or 0 when it is empty, missing or not a valid integer.
	/// </summary>
	private int GetVncPort()
	{
		try
		{
			string value = appconfig.ReadSettings("VncPort");
			if (!String.IsNullOrEmpty(value))
				return Int32.Parse(value);
		}
		catch
		{
		}
		return 0;
	}

	/// <summary>
	/// Reads the port of the Windows RDP listener from the Terminal Server registry value
	/// PortNumber. The result is 0 when the value is absent.
	/// </summary>
	private static int GetRdpPort()
	{
		return Utility.GetDWORDFromRegistry(Registry.LocalMachine,
				@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp",
				"PortNumber",
				0);
	}

	/// <summary>
	/// The default here is 0, unlike GetTalnerelRfbPortFromRegistry, which falls back to 28790.
	/// </summary>
	private static int GetRfbPort()
	{
		return Utility.GetDWORDFromRegistry(Registry.LocalMachine,
					@"SOFTWARE\Talnerel\PocketCloud Windows Companion\RemoteAccess",
					"RfbPort",
					0);
	}

	/// <summary>
	/// The out username is first set to "" and then overwritten with the id the controller reports.
	/// An online controller state is also cached. Otherwise OFFLINE is returned while auto-login is
	/// disabled or no username is stored, and in all other cases the controller's own state is
	/// passed through, such as CONNECTING.
	/// </summary>
	public ILoginState GetLoginState(out String username)
	{
		UpdateCallback();

		username = "";
		LoginNotificationData logindata;
            LoginState state = controller.GetLoginInfo(out logindata);

		controller.GetLoggedInJid(out username);

            if (state == LoginState.LOGIN_STATE_ONLINE)
            {
                currentLoginState = LoginState.LOGIN_STATE_ONLINE;
            }
            else
            {
                if(IsAutoLoginDisabled)
                    return ILoginState.LOGIN_STATE_OFFLINE;
                if(string.IsNullOrEmpty( appconfig.ReadSettings("Username")))
                    return ILoginState.LOGIN_STATE_OFFLINE;
            }
		return ConvertLoginState(state);
	}

	/// <summary>
	/// Both outputs stay 0 unless the controller hands out an instance, which it signals by
	/// returning 0. The instance type is COMPANION when the web URL setting is non-empty, and MACRO
	/// otherwise.
	/// </summary>
	public void GetCloudbinStorage(out UInt64 totalspace, out UInt64 usedspace)
	{
		totalspace = 0;
		usedspace = 0;
		AetherXacto instance = null;
		XactoType type = XactoType.XTYPE_MACRO;
		if (!String.IsNullOrEmpty(appconfig.ReadSettings("TalnerelWebUrl")))
		{
			type = XactoType.XTYPE_COMPANION;
		}
		if (controller.GetXactoInstance(type, ref instance) == 0)
		{
			CloudbinUsageRecord record = null;
			instance.GetCloudbinUsage(ref record);
			totalspace = record.GetTotalSize();
			usedspace = record.GetUsedSize();
		}
	}
	
	/// <summary>
	/// The outputs are zeroed first so they are defined even when the controller leaves the refs
	/// untouched.
	/// </summary>
	public IConnectionStatus CreateRdpProxy(string uniqueid, int timeout_ms, out int connectionid, out int portnum)
	{
		UpdateCallback();

                connectionid = 0;
		portnum = 0;
		ConnStatus status = controller.CreateRdpProxy(uniqueid, timeout_ms, ref connectionid, ref portnum);
		return ConvertConnectionStatus(status);
	}
	
	public IConnectionStatus CreateVncProxy(string uniqueid, int timeout_ms, out int connectionid, out int portnum)
	{
		UpdateCallback();

                connectionid = 0;
		portnum = 0;
		ConnStatus status = controller.CreateVncProxy(uniqueid, timeout_ms, ref connectionid, ref portnum);
		return ConvertConnectionStatus(status);
	}

	/// <summary>
	/// Fire-and-forget: the caller does not wait for the registration, and its result is only
	/// logged.
	/// </summary>
	private static void StartRegisterUserTask()
	{
		Task.Factory.StartNew(() => 
		{
			RegisterUserWithXacto();
		});
	}

	/// <summary>
	/// Runs only while ONLINE. The account name is the part of the logged-in id before the first
	/// '/', so "abc/xyz" sends "abc". The result is only logged, and exceptions are logged as well.
	/// </summary>
	private static void RegisterUserWithXacto()
	{
		try
		{
            WPCWSType type = WPCWSType.WPCWSTYPE_MACRO;
		    if (!String.IsNullOrEmpty(appconfig.ReadSettings("TalnerelWebUrl")))
		    {
			    type = WPCWSType.WPCWSTYPE_COMPANION;
		    }

            if (currentLoginState == LoginState.LOGIN_STATE_ONLINE)
            {
                AetherWPCWS instance = null;
                if (controller.GetWPCWSInstance(type, ref instance) == 0)
                {
                    string jid;
                    controller.GetLoggedInJid(out jid);

                    string[] components = jid.Split('/');
                    WPCWSRegisterRequest request = new WPCWSRegisterRequest("Desktop", "" , components[0], "google");

                    WPCWSAccountInfo info = null;
                    WPCWSError error = instance.RegisterUser(request, ref info);
                    int errorcode = error.GetCode();
                    if( errorcode == 0 )
                    {
                        LogMessage("User Registration with Web successfull (" + components[0] + ")");
                    }
                    else
                    {
                        LogMessage("User Registration with Web failed (" + components[0] + ") error code: " + errorcode);
                    }
                }
            }
		}
		catch (Exception e)
		{
		    LogMessage("User Registration exception: " + e.Message);
		}

	}

	/// <summary>
	/// The defaults of false, 1 and "" are what the caller gets when offline, when no instance is
	/// available or when the lookup fails.
	/// </summary>
	public void GetPremiumInfo(out bool subscribed, out UInt32 computercount, out string expirationdate)
	{
		UpdateCallback();

		subscribed = false;
		computercount = 1;
		expirationdate = "";

        WPCWSType type = WPCWSType.WPCWSTYPE_MACRO;
        if (!String.IsNullOrEmpty(appconfig.ReadSettings("TalnerelWebUrl")))
        {
            type = WPCWSType.WPCWSTYPE_COMPANION;
        }

        if (currentLoginState == LoginState.LOGIN_STATE_ONLINE)
        {
            AetherWPCWS instance = null;
            if (controller.GetWPCWSInstance(type, ref instance) == 0)
            {
                string jid;
                controller.GetLoggedInJid(out jid);

                string[] components = jid.Split('/');
                WPCWSAccountInfo info = null;
                WPCWSUserInfoRequest request = new WPCWSUserInfoRequest(components[0],"google");
                WPCWSError error = instance.GetUserInfo(request, ref info);
                int errorcode = error.GetCode();
                if (errorcode == 0)
                {
                    subscribed = info.GetSubscribed();
                    computercount = info.ComputerCount();
                    if (subscribed)
                    {
                        try
                        {
                            // The end date is read as milliseconds since the Unix epoch in UTC.
                            // For example, 86,400,000 lands one day after the epoch. The UTC value
                            // is formatted with the current culture's short date pattern.
                            DateTime utcStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            DateTime dt = utcStart.AddMilliseconds(info.GetSubscriptionEnddate());
                            expirationdate = dt.ToShortDateString();
                        }
                        catch { }
                    }

                    LogMessage("GetPremiumInfo successful (" + components[0] + ") subscribed = " + subscribed + " count = " + computercount + "expirydate = " + expirationdate);
                }
                else
                {
                    LogMessage("GetPremiumInfo failed (" + components[0] + ") error code: " + errorcode);
                }
            }
        }
	}

	/// <summary>
	/// The uniqueid "Cloudbin" selects the cloud storage link, and any other id selects the file
	/// browser link for that device. It returns 0 on the first success and -1 when offline, when
	/// every attempt fails or when an exception occurs.
	/// </summary>
	public int GetXactoLink(string uniqueid, out string url)
	{
		UpdateCallback();

		url = "";
		if (currentLoginState == LoginState.LOGIN_STATE_ONLINE)
		{
			int count = 2; /* on failure, refresh the authcode and retry */
			try
			{
				// count-- > 0 tests the value before decrementing it: 2 and 1 pass and 0 fails.
				// The body therefore runs at most three times, with a token refresh after each
				// failure.
				do
				{
					int error = 0;
					if (uniqueid.Equals("Cloudbin"))
					{
						error = controller.GetCloudbinBrowserLink(uniqueid, ref url);
					}
					else
					{
						error = controller.GetXactoFileBrowserLink(uniqueid, ref url);
					}
					if (error == 0)
						return 0;
					/* Get new authcode from oauth token */
					OAuthTokenInfo info = GetOAuthToken(appconfig.ReadSettings("RefreshString"));
					if (info != null)
					{
						// The new token goes to the live controller and is also stored, so the
						// next startup logs in with it.
						controller.UpdateAuthCode(info.access_token);
						appconfig.WriteSettings("ConnString", info.access_token);
					}
				} while(count-- > 0);
			}
			catch (Exception)
			{
			}
		}

		return -1;
	}

    	/// <summary>
    	/// Same three-attempt pattern as GetXactoLink, with a token refresh between failures.
    	/// </summary>
    	public int GetPremiumPurchaseLink(out string url)
    	{
		UpdateCallback();

        	url = "";
        	if (currentLoginState == LoginState.LOGIN_STATE_ONLINE)
        	{
			try
			{
				int count = 2;
				do
				{
					int error = controller.GetXactoPremiumPurchaseLink(ref url);
					if (error == 0)
						return 0;
					/* Get new authcode from oauth server */
					OAuthTokenInfo info = GetOAuthToken(appconfig.ReadSettings("RefreshString"));
					if (info != null)
					{
						controller.UpdateAuthCode(info.access_token);
						appconfig.WriteSettings("ConnString", info.access_token);
					}
				} while (count-- > 0);
			}
			catch (Exception)
			{
			}
        	}

        	return -1;		
    	}

    /// <summary>
    /// Copies DebugEnable only when it equals 1, then deletes the old DebugEnable and
    /// DebugServiceFile values. A missing old key makes OpenSubKey return null, and the exception
    /// that follows is caught. Because both the constructor and InitService call this, the second
    /// call finds the old values gone.
    /// </summary>
    private static void MigrateRegistrySettings()
    {
        int debugenable = Utility.GetDWORDFromRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud Windows Companion", "DebugEnable", 0);
        if (debugenable == 1)
        {
            Utility.SetDWORDToRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud", "DebugEnable", debugenable);
        }

        try
        {
            RegistryKey oldroot = Registry.LocalMachine.OpenSubKey(@"Software\Talnerel\PocketCloud Windows Companion", true);
            oldroot.DeleteValue("DebugEnable");
            oldroot.DeleteValue("DebugServiceFile");
            oldroot.Close();
        }
        catch (Exception) { }

    }

	/// <summary>
	/// Writes the flag and then has the controller re-read it. LogMessage reads the same value on
	/// each call, so service logging follows immediately.
	/// </summary>
	private void SetDebugLevel(int debug_enable)
	{
		try
		{
			Utility.SetDWORDToRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud", "DebugEnable", debug_enable);
			controller.UpdateDebugState();
		}
		catch
		{
		}
	}

        /// <summary>
        /// Writes data to a path relative to the data folder. The resolved full path must start
        /// with the folder plus a separator, or nothing is written: "..\x.dat" resolves above the
        /// folder and returns, while "sub\x.dat" is accepted. An existing file is overwritten.
        /// </summary>
        public void SaveToFile(string filepath, string data)
        {
            UpdateCallback();

            try
            {
                // If CreateCachePath returns "", Path.GetFullPath throws, the catch swallows it
                // and nothing is written.
                string folder = Path.GetFullPath(CreateCachePath()) + Path.DirectorySeparatorChar;
                filepath = Path.GetFullPath(Path.Combine(folder, filepath));
                if (!filepath.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                    return;

                System.IO.TextWriter tw = new System.IO.StreamWriter(filepath);

                tw.Write(data);

                tw.Close();
            }
            catch
            { }
        }

	/// <summary>
	/// Any positive value stores "1" and anything else stores "0". InitService reads this at the
	/// next start.
	/// </summary>
	private void SetLoginOnStartup(int enable)
	{
		try
		{
			if (enable > 0)
			{
				appconfig.WriteSettings("StartupType", "1");
			}
			else
			{
				appconfig.WriteSettings("StartupType", "0");
			}
		}
		catch
		{
		}
		LogMessage("SetLoginOnStartup");
	}

	
 	/// <summary>
 	/// Replays every stored device to the callbacks while holding the table lock. An exception
 	/// during one device skips only that device's remaining callbacks, and the loop goes on to the
 	/// next device.
 	/// </summary>
 	public void SendNotification()
 	{
		lock (deviceinfo_list.SyncRoot)
		{
		        foreach (DictionaryEntry obj in deviceinfo_list)
		        {
		            try
		            {
		                DeviceInfo device = (DeviceInfo)obj.Value;
		                callbackList.ForEach(delegate(IAetherCallbacks callback)
		                {
		                    callback.NotifyPresence(device.deviceid,
		                        device.devicename,
		                        device.devicestate,
		                        device.deviceversion,
		                        device.osversion,
		                        device.rdpenabled,
		                        device.vncenabled);
		                });
		            }
		            catch (Exception) { /* Application died, no need to invoke the event anymore */ }
		        }
		}
 	}
 	

	/// <summary>
	/// Registers the caller, then replays the devices on a task, so this call returns before any
	/// NotifyPresence is sent.
	/// </summary>
	public void RefreshPresence()
	{
		UpdateCallback();

	   	Action<Object> action = (Object obj) => 
	    	{
            		try
            		{
				SendNotification();
			}
            		catch
            		{
			}
	    	};

	    	Task task1 = new Task(action, null);
	    	task1.Start();
	}

	
 	/// <summary>
 	/// Returns true when the old registry key holds a non-empty VncVersion. A missing key makes the
 	/// lookup throw, and the catch returns false.
 	/// </summary>
 	public static bool IsVncUpgrade()
 	{
 		try
 		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Talnerel\PocketCloud Windows Companion", false);
			string oldversion = (string)key.GetValue("VncVersion","");
			return !String.IsNullOrEmpty(oldversion);
 		}
		catch
		{
		}
		return false;
 	}
 
 	/// <summary>
 	/// Falls back to 28790 when the value is absent. A missing key or a value that is not a DWORD
 	/// makes the code throw, and the catch also returns 28790.
 	/// </summary>
 	public static int GetTalnerelRfbPortFromRegistry()
 	{
 		try
 		{
 			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Talnerel\PocketCloud Windows Companion\RemoteAccess", false);
			return (int)key.GetValue("RfbPort", 28790);
 		}
		catch
		{
		}
 		return 28790;
 	}
 
 	/// <summary>
 	/// Decides the initial port string. Without a VncChoice it uses the stored VncPort, or the
 	/// registry RFB port if none is stored. Choice "0" always uses the registry port. Any other
 	/// choice, such as "1", uses the stored VncPort, or "5900" when it is empty.
 	/// </summary>
 	public static string GetInitialRightVncPort()
 	{	
 		string vnc_choice = appconfig.ReadSettings("VncChoice");
		if (String.IsNullOrEmpty(vnc_choice))
		{
			string value = appconfig.ReadSettings("VncPort");
			if (!String.IsNullOrEmpty(value))
				return value;
			
			int port = GetTalnerelRfbPortFromRegistry();
			return port.ToString();
		}
		if (vnc_choice == "0")
		{
			int port = GetTalnerelRfbPortFromRegistry();
			return port.ToString();
		}
		
 		string rfbport = appconfig.ReadSettings("VncPort");
		if (String.IsNullOrEmpty(rfbport))
			rfbport = "5900";
		return rfbport;
 	}

	/// <summary>
	/// Clears the first-launch flag synchronously, then runs the updater, virtual channel and
	/// startup setup on a background task.
	/// </summary>
	public static void InitializeFirstTimeUse()
	{
		SetFirstTimeConfiguredRegistry();

		Task.Factory.StartNew(() =>
				 {
					 InitFirstTimeTasks();
				 });	

	}

	private static void InitFirstTimeTasks()
	{
		InitUpdater();
		InitManualVirtualChannel();
		EnableStartup();
	}
	

	/// <summary>
	/// Writes 0 to the FirstTimeLaunch value. Failures are ignored.
	/// </summary>
	public static void SetFirstTimeConfiguredRegistry()
 	{
 		try
 		{
			Utility.SetDWORDToRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud\Installed", "FirstTimeLaunch", 0);
		}
		catch
		{
 		}
 	}

	/// <summary>
	/// Client-facing entry to the same first-time setup that a successful login performs.
	/// </summary>
	public void DisableFirstTimeLaunchFlag()
	{
		UpdateCallback();

		InitializeFirstTimeUse();
	}

	/// <summary>
	/// The value 1 stores "1" and applies it, which only takes effect on AC power. Any other value
	/// stores "0" and re-enables sleep at once, regardless of the power source.
	/// </summary>
	private void DisableSystemSleep(int value)
	{
		try
		{
			if (value == 1) // Disable
			{
				appconfig.WriteSettings("DisableSleep", "1");
				DisableSleepIfConfigured();
			}
			else
			{
				appconfig.WriteSettings("DisableSleep", "0");
				SleepManager.EnableAutoSleep();
			}
		}
		catch (Exception e)
		{
			LogMessage("DisableSystemSleep: " + e.Message);
		}

	}

	/// <summary>
	/// A major version below 6 counts as the older edition: 5.1 gives true and 6.1 gives false.
	/// </summary>
	private static bool IsOSXP()
	{
		if (Environment.OSVersion.Version.Major >= 6)
    			return false;
		return true;
	}

	/// <summary>
	/// On older systems it adds a Run entry with the quoted path of Updater.exe. Otherwise it
	/// enables a scheduled task through schtasks.exe without waiting for it or checking its exit
	/// code.
	/// </summary>
	private static void InitUpdater()
	{
		try
		{
			if (IsOSXP())
			{
				string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				string updater = Path.Combine(path, "Updater.exe");
				Utility.SetStringToRegistry(Registry.LocalMachine,
						@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run\",
						"PocketCloud Updater", String.Format("\"{0}\"", updater));
			}
			else
			{
				System.Diagnostics.Process.Start("schtasks.exe", "/Change /TN PocketCloudUpdater /ENABLE");
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Same pattern as InitUpdater, for the virtual channel server executable.
	/// </summary>
	private static void InitManualVirtualChannel()
	{
		try
		{
			if (IsOSXP())
			{
				string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				string vc_server = Path.Combine(path, "WPCRDPVirtualChannelServer.exe");
				Utility.SetStringToRegistry(Registry.LocalMachine,
						@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run\",
						"PocketCloud VC Server", String.Format("\"{0}\"", vc_server));
			}
			else
			{
				System.Diagnostics.Process.Start("schtasks.exe", "/Change /TN PocketCloudVirtualChannel /ENABLE");
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Adds a Run entry that starts the desktop app at logon, using the quoted path of the
	/// executable beside this assembly.
	/// </summary>
	private static void EnableXPEditionRunKey()
	{
		try
		{
			string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string agent = Path.Combine(path, "PocketCloudDesktopApp.exe");
			Utility.SetStringToRegistry(Registry.LocalMachine,
					@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run\",
					"PocketCloud", String.Format("\"{0}\"", agent));
		}
		catch
		{
		}
	}

	/// <summary>
	/// Removes the Run entry added by EnableXPEditionRunKey. A failure is ignored.
	/// </summary>
	private static void DisableXPEditionRunKey()
	{
		try
		{
			Utility.DeleteRegistryValue(Registry.LocalMachine,
					@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run\",
					"PocketCloud");
		}
		catch
		{
		}
	}

	/// <summary>
	/// The value 1 enables startup and stores DisableAppStartup "0", and any other value disables
	/// it and stores "1". EnableStartup later honours that stored choice.
	/// </summary>
	private static void ConfigureScheduledTask(int value)
	{
		try
		{
			if (value == 1)  /* Enable */
			{
				if (IsOSXP())
				{
					EnableXPEditionRunKey();
				}
				else
				{
					System.Diagnostics.Process.Start("schtasks.exe", "/Change /TN PocketCloud /ENABLE");
				}
				appconfig.WriteSettings("DisableAppStartup", "0");
			}
			else
			{
				if (IsOSXP())
				{
					DisableXPEditionRunKey();
				}
				else
				{
					System.Diagnostics.Process.Start("schtasks.exe", "/Change /TN PocketCloud /DISABLE");
				}
				appconfig.WriteSettings("DisableAppStartup", "1");
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Enables startup only while DisableAppStartup is 0, which is also the default when the value
	/// is unset.
	/// </summary>
	private static void EnableStartup()
	{
		try
		{
			int val = appconfig.ReadSettingsInteger("DisableAppStartup", 0);
			if (val == 0)
			{
				if (!IsOSXP())
				{
					System.Diagnostics.Process.Start("schtasks.exe", "/Change /TN PocketCloud /ENABLE");
				}
				else
				{
					EnableXPEditionRunKey();
				}

			}
		}
		catch
		{
		}
	}

 	
 	/// <summary>
 	/// Dispatches a setting change. The two startup-related cases run on background tasks, so the
 	/// call returns before schtasks runs. Keys not listed, such as SETTING_RDP_PORT, are ignored.
 	/// </summary>
 	public void SetSettings(ISettingsKey key, int value)
	{
		UpdateCallback();

		switch(key)
		{
		case ISettingsKey.SETTING_LOGIN_STARTUP:
			SetLoginOnStartup(value);
			return;

		case ISettingsKey.SETTING_VNC_PORT:
			SetVncPort(value);
			return;

		case ISettingsKey.SETTING_DISABLE_SLEEP:
			DisableSystemSleep(value);
			return;

		case ISettingsKey.SETTING_DEBUG_FLAG:
			SetDebugLevel(value);
			return;

		case ISettingsKey.SETTING_CONFIGURE_UPDATER:
			Task.Factory.StartNew(() => 
                        { 
                            ConfigureScheduledTask(value); 
                        });
			return;
		case ISettingsKey.SETTING_CONFIGURE_AGENT:
			Task.Factory.StartNew(() => 
                        { 
                            EnableStartup(); 
                        });
			return;
		}
	}
 	
 	/// <summary>
 	/// Keys not listed return 0. For example, SETTING_DISABLE_SLEEP returns 0 whatever value is
 	/// stored.
 	/// </summary>
 	public int GetSettings(ISettingsKey key)
	{
		UpdateCallback();

		switch(key)
		{
		case ISettingsKey.SETTING_LOGIN_STARTUP:
    		    return appconfig.ReadSettingsInteger("StartupType", 1);
		case ISettingsKey.SETTING_VNC_PORT:
			return GetVncPort();
		case ISettingsKey.SETTING_RDP_PORT:
			return GetRdpPort();
		case ISettingsKey.SETTING_RFB_PORT:
			return GetRfbPort();
		default:
			return 0;
		}
	}

	public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
 	{
 	}
 
 	/// <summary>
 	/// The handler is added inside the endpoint loop, so each channel dispatcher gets one
 	/// FaultErrorHandler per endpoint it hosts.
 	/// </summary>
 	public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
 	{
            foreach (ChannelDispatcher channeldisp in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointdisp in channeldisp.Endpoints)
                {
                
                    channeldisp.ErrorHandlers.Add(new FaultErrorHandler());
                }
            }
 	}
 
 	public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
 	{
 	}
    }
}
