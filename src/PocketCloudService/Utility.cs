/*
 * Registry helpers that read, write or delete a named value under a subkey of a caller-given root
 * key. Each helper catches its own exceptions. Reads fall back to a supplied default, writes
 * return a status code, and deletes fail silently. One more helper reads a fixed port setting
 * under HKLM.
 */
using System;
using Microsoft.Win32;

namespace PocketCloudService
{
	class Utility
	{
        /// <summary>
        /// Opens the subkey read-only and casts the named value to int. A missing subkey (null
        /// key), a missing value or a non-int value all land in the catch and return def_value.
        /// </summary>
        public static int GetDWORDFromRegistry(RegistryKey regkey, string keyname, string name, int def_value)
        {
            try
            {
                regkey = regkey.OpenSubKey(keyname);
                def_value = (int)regkey.GetValue(name, def_value);
                regkey.Close();
                return (def_value);
            }
            catch(Exception)
            {
                return (def_value);
            }
        }

        /// <summary>
        /// Returns 0 on success, -1 on AccessViolationException, and -2 on any other failure, such
        /// as a missing subkey or a denied write. An int passed to SetValue is stored as a DWORD.
        /// </summary>
        public static int SetDWORDToRegistry(RegistryKey regkey, string keyname, string name, int value)
        {
            try
            {
                regkey = regkey.OpenSubKey(keyname, RegistryKeyPermissionCheck.ReadWriteSubTree);

                regkey.SetValue(name, value);
                regkey.Close();

                return(0);
            }
            catch (System.AccessViolationException)
            {
                return(-1);
            }
            catch (Exception)
            {
                return(-2);
            }
        }

        /// <summary>
        /// Uses the same status codes as SetDWORDToRegistry, but the value is written explicitly as
        /// a string kind.
        /// </summary>
        public static int SetStringToRegistry(RegistryKey regkey, string keyname, string name, string value)
        {
            try
            {
                regkey = regkey.OpenSubKey(keyname, RegistryKeyPermissionCheck.ReadWriteSubTree);

                regkey.SetValue(name, value, RegistryValueKind.String);
                regkey.Close();

                return (0);
            }
            catch (System.AccessViolationException)
            {
                return (-1);
            }
            catch (Exception)
            {
                return (-2);
            }
        }


        /// <summary>
        /// Returns def_value when the subkey is missing or the stored value is not a string.
        /// </summary>
        public static string GetStringFromRegistry(RegistryKey regkey, string keyname, string name, string def_value)
        {
            try
            {
                regkey = regkey.OpenSubKey(keyname);
                return (string)regkey.GetValue(name, def_value);
            }
            catch (Exception)
            {
                return (def_value);
            }
        }
      
        /// <summary>
        /// Any error is swallowed, including a missing subkey or a value that does not exist, so
        /// callers get no sign of failure.
        /// </summary>
        public static void DeleteRegistryValue(RegistryKey regkey, string keyname, string name)
        {
            try
            {
                regkey = regkey.OpenSubKey(keyname, true);
                regkey.DeleteValue(name);
                regkey.Close();
            }
            catch(Exception)
            {
            }
        }

        //look for the port Talnerel vnc is using
        public static int GetTalnerelVncPortFromRegistry()
        {
            const int defaultPort = 28790;

            try
            {
                RegistryKey regkeyOldPocketCloud = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Talnerel\\PocketCloud Windows Companion\\RemoteAccess", false);

                // 28790 is returned when the key or the RfbPort value is absent or is not an int.
                return (int)regkeyOldPocketCloud.GetValue("RfbPort", defaultPort);
            }
            catch
            {
            }
           

            return defaultPort;

        }
        
	}
}
