/*
 * Stores named string settings as one JSON object in a text file next to the executing assembly.
 * Each read loads the whole file, fills a ConfigClass by matching JSON keys to its public field
 * names, and returns the field named by the key. Each write repeats that load, changes one field,
 * serializes the whole object and overwrites the file, so the other stored settings are kept. File
 * and parse errors are swallowed and show up only as empty, null or default results.
 */
using System;
using System.IO;
using LitJson;
using System.Collections.Generic;
using System.Reflection;
namespace PocketCloudCommonCode
{
	class AppConfiguration
	{
		/// <summary>
		/// The field names are the JSON keys. GetObjectFromJson matches them by exact,
		/// case-sensitive name, so renaming a field orphans any value already stored under the old
		/// name.
		/// </summary>
		private class ConfigClass
		{
			public string Username;
			public string ConnString;
			public string RefreshString;
			public string TalkServer;
			public string TalkPort;
		public string VncChoice;
		public string VncPort;
		public string TalnerelRemoteAccessPort;
		public string DownloadChunkSize;
		public string ConnectMeUrl;
		public string StartupType;
		public string DisableAppStartup;
		public string UpgradeUrl;
		public string EnableFileBrowser;
		public string TalnerelWebUrl;
		public string EnableSoftwareUpdate;
		public string VideoUrl;
		public string IconCache;
		public string PocketCloudWebUrl;
		public string DisableSleep;

		};
		
		public AppConfiguration()
		{
			
		}

		public void WriteSettings(String key,string value)
		{
			
			SetValueToConfigurationFile(key,value);
			
		}
		

		public string ReadSettings(String key)
		{
			
			return GetValueFromConfigFile(key);

		}

		/// <summary>
		/// An absent, empty or non-numeric value yields default_return. For example, "5900" gives
		/// 5900, while "abc" makes int.Parse throw and the catch falls through to the default.
		/// </summary>
		public int ReadSettingsInteger(String key,int default_return)
		{

			try
			{
				string s = GetValueFromConfigFile(key);
				if(!string.IsNullOrEmpty(s))
				{
					return int.Parse(s);
				}

			}
			catch
			{
				
			}
			return default_return;
					
		}
		

		private void WriteConfigFile(string data)
		{

			

			try
			{

				string exePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				// StreamWriter replaces any existing file. A failure here is swallowed, so the
				// caller cannot tell that the setting was not saved.
				TextWriter tw = new StreamWriter(exePath + "\\PocketCloudConfig.txt");
				tw.Write(data);
				tw.Close();

				
			}
			catch(System.Exception )
			{
				
				
			}
		}

		private int SetValueToConfigurationFile(string key,string value)
		{

			try
			{

				string strFile_data = ReadConfigFile();
				
				ConfigClass cc = null;

				
				object obj;


				// A missing or empty file starts from a blank object, so the first write produces
				// a file in which every other field is null.
				if(strFile_data == null || strFile_data.Length == 0)
				{
					cc = new ConfigClass();
				}
				else
				{
					cc = new ConfigClass();
					obj = cc;
					// obj refers to cc and GetObjectFromJson never replaces it, so the parsed
					// values land in cc. Malformed JSON throws to the outer catch, and the file is
					// then left unwritten.
					GetObjectFromJson(strFile_data, ref obj);
				}
				


			
			// Only these keys can be written. TalkServer, TalkPort, DownloadChunkSize,
			// ConnectMeUrl, TalnerelWebUrl, VideoUrl or an unknown key change nothing, yet the
			// file is still rewritten from the parsed object.
			switch(key)
			{
				case "Username":
					cc.Username = value;
					break;
				
				case "ConnString":
					cc.ConnString = value;
					break;

				case "RefreshString":
					cc.RefreshString = value;
					break;

				case "VncChoice":
					cc.VncChoice = value;
					break;

				case "VncPort":
					cc.VncPort = value;
					break;
				
				case "TalnerelRemoteAccessPort":
					cc.TalnerelRemoteAccessPort = value;
					break;

				case "StartupType":
					cc.StartupType = value;
					break;

				case "DisableAppStartup":
					cc.DisableAppStartup = value;
					break;
				
				case "UpgradeUrl":
					cc.UpgradeUrl = value;
					break;

				case "EnableFileBrowser":
					cc.EnableFileBrowser = value;
					break;
				case "EnableSoftwareUpdate":
					cc.EnableSoftwareUpdate = value;
					break;

				case "IconCache":
					cc.IconCache = value;
					break;

				case "PocketCloudWebUrl":
					cc.PocketCloudWebUrl = value;
					break;

				case "DisableSleep":
					cc.DisableSleep = value;
					break;


			}

				


				strFile_data = JsonMapper.ToJson(cc);

				WriteConfigFile(strFile_data);
				
			}
			catch(Exception )
			{
				
				
			}


			return 0;
		}
		private string ReadConfigFile()
		{
			
			try
			{

				string exePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			
				TextReader tr = new StreamReader(exePath+"\\PocketCloudConfig.txt");
			
				string strRead = tr.ReadToEnd();

				tr.Close();

				return strRead;
				

			}
			catch(Exception )
			{
				
			}

			// A missing or unreadable file reads as empty text, which the callers treat as having
			// no stored settings.
			return "";
		}

		private string GetValueFromConfigFile(string key)
		{
		


			
			try
			{
				string strRead = ReadConfigFile();

				object	obj = new ConfigClass();


				GetObjectFromJson(strRead, ref obj);
				
				
			
				// With no file, the fields stay null and a known key returns null. An unknown key,
				// or a parse failure caught below, returns an empty string.
				switch(key)
				{
					case "Username":
						return ((ConfigClass)obj).Username;
						
					
					case "ConnString":
						return ((ConfigClass)obj).ConnString;
 

		
					case "RefreshString":
						return ((ConfigClass)obj).RefreshString;


					case "TalkServer":
						return ((ConfigClass)obj).TalkServer;
						

					case "TalkPort":
						return ((ConfigClass)obj).TalkPort;

					case "VncChoice":
						return ((ConfigClass)obj).VncChoice;

					case "VncPort":
						return ((ConfigClass)obj).VncPort;
						
					
					case "TalnerelRemoteAccessPort":
						return ((ConfigClass)obj).TalnerelRemoteAccessPort;
						

					case "DownloadChunkSize":
						return ((ConfigClass)obj).DownloadChunkSize;


					case "ConnectMeUrl":
						return ((ConfigClass)obj).ConnectMeUrl;
	
					case "StartupType":
						return ((ConfigClass)obj).StartupType;

					case "DisableAppStartup":
						return ((ConfigClass)obj).DisableAppStartup;

					case "UpgradeUrl":
						return ((ConfigClass)obj).UpgradeUrl;

					case "EnableFileBrowser":
						return ((ConfigClass)obj).EnableFileBrowser;


					case "TalnerelWebUrl":
						return ((ConfigClass)obj).TalnerelWebUrl;


					case "EnableSoftwareUpdate":
						return ((ConfigClass)obj).EnableSoftwareUpdate;

					case "VideoUrl":
						return ((ConfigClass)obj).VideoUrl;


					case "IconCache":
						return ((ConfigClass)obj).IconCache;


					case "PocketCloudWebUrl":
						return ((ConfigClass)obj).PocketCloudWebUrl;


					case "DisableSleep":
						return ((ConfigClass)obj).DisableSleep;



				}

				
			}
			catch(Exception )
			{
				
				
			}


			return "";


		}

		/// <summary>
		/// Returns -1 for empty input, -2 for a null target and 0 otherwise. Parse errors from
		/// JsonMapper are not caught here and reach the caller.
		/// </summary>
		public static int GetObjectFromJson(string json_data,ref object obj)
		{

			

			if(json_data == null || json_data.Length == 0)
			{
				return -1;
			}

			if(obj == null)
			{
				return -2;
			}

			Dictionary<string, object> json_obj = JsonMapper.ToObject<Dictionary<string, object>>(json_data);
			
			//try to assign the parsed fields to the specified object use those we have a name and field match
			foreach(KeyValuePair<string, object> kvp in json_obj)
			{
				try
				{
					// Keys with no public field of the same name are ignored. A value whose type
					// does not fit the field makes SetValue throw, which skips only that field.
					FieldInfo info = obj.GetType().GetField(kvp.Key);
					if(info != null)
					{
						info.SetValue(obj, kvp.Value);
					}

				}
				catch (Exception )
				{
				}
			}

			return 0;
		}
	}
}
