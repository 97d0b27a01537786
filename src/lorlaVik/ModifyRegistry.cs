namespace lorlaVik
{
    using Microsoft.Win32;
    using System;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// This is Registry management Class
    /// This class provides complete add,sub,read write and getsubkey,
    /// getsubkeycount,delete functionality
    /// </summary>
    public class ModifyRegistry
    {
        private string subKey;

        public bool ShowError
        {
            get
            {
                return showError;
            }
            set
            {
                showError = value;
            }
        }

        private bool showError = true;
        /// <summary>
        /// All paths are relative to HKEY_CURRENT_USER unless BaseRegistryKey is replaced.
        /// </summary>
        private RegistryKey baseRegistryKey = Registry.CurrentUser;

        /// <param name="sKey"> Represents the SubKey name</param>
        public ModifyRegistry(string sKey)
        {
            // Case-insensitive test for SOFTWARE\ anywhere in the path, not just at the start. A
            // path without it is placed under the add-in's fixed root, so the Regs callers pass
            // paths relative to that root. A null sKey throws.
            if (!sKey.ToUpper().Contains("SOFTWARE\\"))
            {
                this.subKey = "SOFTWARE\\Velrirel\\ObjectARX\\" + sKey;
            }
            else
            {
                this.subKey = sKey;
            }
        }

        /// <summary>
        /// Property to store the SubKey value
        /// </summary>
        public string SubKey
        {
            get
            {
                return subKey;
            }
            set
            {
                subKey = value;
            }
        }

        /// <summary>
        /// Property to store the BaseRegistryKey value
        /// </summary>
        public RegistryKey BaseRegistryKey
        {
            get
            {
                return baseRegistryKey;
            }
            set
            {
                baseRegistryKey = value;
            }
        }

        /// <returns>Value of the specified key</returns>
        public string Read(string KeyName)
        {
            // Opening the registry key
            RegistryKey rk = baseRegistryKey;
            // Open a subKey as read-only
            using RegistryKey sk1 = rk.OpenSubKey(subKey);
            // If the RegistrySubKey doesn't exist -> (null)
            if (sk1 == null)
            {
                return null;
            }
            else
            {
                // A value stored as anything but text makes the cast throw. That failure, like
                // every other, comes back as null, the same as a missing value.
                try
                {
                    // If the RegistryKey exists I get its value
                    // or null is returned.
                    return (string)sk1.GetValue(KeyName.ToUpper());
                }
                catch (Exception e)
                {
                    ShowErrorMessage(e, "Reading registry " + KeyName.ToUpper());
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the stored object as is: int for DWORD values and string for text, including
        /// doubles written by Write. Null means either the key or the value is missing.
        /// </summary>
        public object Readobject(string KeyName)
        {
            // Opening the registry key
            RegistryKey rk = baseRegistryKey;
            // Open a subKey as read-only
            using RegistryKey sk1 = rk.OpenSubKey(subKey);
            // If the RegistrySubKey doesn't exist -> (null)
            if (sk1 == null)
            {
                return null;
            }
            else
            {
                try
                {
                    // If the RegistryKey exists I get its value
                    // or null is returned.
                    return sk1.GetValue(KeyName.ToUpper());
                }
                catch (Exception e)
                {
                    ShowErrorMessage(e, "Reading registry " + KeyName.ToUpper());
                    return null;
                }
            }
        }

        /// <returns>true if succeeded false otherwise</returns>
        public bool Write(string KeyName, object Value)
        {
            // SetValue rejects null, so a null value is refused up front and reports false without
            // touching the registry.
            if(Value == null)
            {
                return false;
            }
            try
            {
                // CreateSubKey builds every missing level of subKey. SetValue stores int as DWORD,
                // string as text, and other types such as double as ToString text. Registry names
                // ignore case, so uppercasing them does not affect later reads.
                RegistryKey rk = baseRegistryKey;
                // I have to use CreateSubKey
                // (create or open it if already exits),
                // 'cause OpenSubKey open a subKey as read-only
                using RegistryKey sk1 = rk.CreateSubKey(subKey);
                // Save the value
                sk1.SetValue(KeyName.ToUpper(), Value);
                return true;
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Writing registry " + KeyName.ToUpper());
                return false;
            }
        }


        public bool DeleteKey(string KeyName)
        {
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;
                // The key is opened for write and not created, so a missing key is left missing.
                // Deleting a value that does not exist throws, so this returns false.
                using RegistryKey sk1 = rk.OpenSubKey(subKey, true);
                // If the RegistrySubKey doesn't exists -> (True)
                if (sk1 == null)
                {
                    return true;
                }
                else
                {
                    sk1.DeleteValue(KeyName);
                    return true;
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Deleting SubKey " + subKey);
                return false;
            }
        }

        public bool DeleteSubKeyTree()
        {
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;
                // If the RegistryKey exists, I delete it
                RegistryKey sk1 = rk.OpenSubKey(subKey);
                if (sk1 != null)
                {
                    sk1.Close();
                    rk.DeleteSubKeyTree(subKey);
                }
                return true;
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Deleting SubKey " + subKey);
                return false;
            }
        }

        /// <summary>
        /// Retrive the count of subkeys at the current key
        /// </summary>
        /// <returns>a count of subkeys</returns>
        public int SubKeyCount()
        {
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;
                // Returns 0 both for a key with no subkeys and for a missing or unreadable key.
                using RegistryKey sk1 = rk.OpenSubKey(subKey);
                // If the RegistryKey exists...
                if (sk1 != null)
                {
                    return sk1.SubKeyCount;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Retriving subkeys of " + subKey);
                return 0;
            }
        }

        /// <summary>
        /// Retrive the count of values in the key
        /// </summary>
        /// <returns>a count of values</returns>
        public int ValueCount()
        {
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;
                // Returns 0 both for a key with no values and for a missing or unreadable key.
                using RegistryKey sk1 = rk.OpenSubKey(subKey);
                // If the RegistryKey exists...
                if (sk1 != null)
                {
                    return sk1.ValueCount;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Retriving keys of " + subKey);
                return 0;
            }
        }

        /// <summary>
        /// Retrieving the subkey values in the current key
        /// </summary>
        public string[] Subkeys()
        {
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;
                // Returns null, not an empty array, for a missing key or on error, so callers must
                // check before enumerating.
                using RegistryKey sk1 = rk.OpenSubKey(subKey);
                // If the RegistryKey exists...
                if (sk1 != null)
                {
                    return sk1.GetSubKeyNames();
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Retriving subkeys of " + subKey);
                return null;
            }
        }

        /// <summary>
        /// Retrieving the values in the current key
        /// </summary>
        public string[] Subvalues()
        {
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;
                // Uses the same null convention as Subkeys.
                using RegistryKey sk1 = rk.OpenSubKey(subKey);
                // If the RegistryKey exists...
                if (sk1 != null)
                {
                    return sk1.GetValueNames();
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Retriving subkeys of " + subKey);
                return null;
            }
        }

        /// <summary>
        /// The body is empty, so every caught error in this class shows only as null, false or 0.
        /// </summary>
        private void ShowErrorMessage(Exception e, string Title)
        {
        }
    }
}
