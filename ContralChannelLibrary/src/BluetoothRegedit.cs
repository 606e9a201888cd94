/*
 * Turns the Bluetooth authentication agent's AcceptIncomingRequests setting on or off in the
 * current user's registry. Enable and disable both write through AddRegistryKey and log failures
 * rather than throwing. Delete first checks the value through the read helper.
 */
using System;
using Microsoft.Win32;

namespace ContralChannelLibrary
{
    class BluetoothRegedit
    {
        /// <summary>
        /// This is the current-user hive, so the setting is kept per user.
        /// </summary>
        static RegistryKey mRegistryKey = Registry.CurrentUser;
        const String mKeyName = @"SOFTWARE\Microsoft\BluetoothAuthenticationAgent";
        const String mKeyValueName = @"AcceptIncomingRequests";

        /// <summary>
        /// Stores 0 as the AcceptIncomingRequests DWORD; any error is logged, not rethrown.
        /// </summary>
        public static void DisableBluetoothNotify()
        {
            try
            {
                AddRegistryKey(mKeyValueName, "0");
            }
            catch (Exception ex)
            {
                // Log
                Log.Instance().Error("DisableBluetoothNotify BluetoothRegedit", "error:"+ex.Message);
            }
        }

        public static void EnableBluetoothNotify()
        {
            try
            {
                AddRegistryKey(mKeyValueName, "1");
            }
            catch (Exception ex)
            {
                // Log
                 Log.Instance().Error("BluetoothRegedit", "EnableBluetoothNotify error:" + ex.Message);
            }
        }

        public static void DeleteBluetoothRegistryKey()
        {
            // The whole subkey is removed only when AcceptIncomingRequests exists; a missing key
            // or value leaves the registry unchanged, and exceptions here reach the caller.
            if (GetBTAuthenticationAgentValue() != null)
            {
                mRegistryKey.DeleteSubKey(mKeyName);
            }
        }
        
        public static object GetBTAuthenticationAgentValue()
        {
            // Registry.CurrentUser is null off Windows, where there is no such key either.
            RegistryKey subKey = mRegistryKey?.OpenSubKey(mKeyName, true);
            if (subKey == null)
            {
                return null;
            }

            // GetValue returns null when the value name is absent.
            object value = subKey.GetValue(mKeyValueName);
            subKey.Close();
            if (value == null)
            {
                return null;
            }

            return value;
        }



        private static void AddRegistryKey(String keyName,String keyValue)
        {
            RegistryKey subKey = mRegistryKey.OpenSubKey(mKeyName, true);
            if (subKey == null)
            {
                // CreateSubKey also creates any missing parent keys along mKeyName.
                subKey = mRegistryKey.CreateSubKey(mKeyName);
            }

            // With DWord kind the string is stored as a 32-bit number.
            subKey.SetValue(keyName, keyValue, RegistryValueKind.DWord);
            subKey.Close();
        }

       

    }
}
