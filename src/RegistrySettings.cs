/*
 * Keeps named settings in memory and maps them to values under a registry key built from a root, a
 * base key, a company key and a product key. A subclass fills userSettings with names and
 * defaults, sets the key names and calls GetConfiguration, which creates any missing key and
 * writes defaults for missing values. Typed properties read and write the in-memory values through
 * GetUserSetting and SetUserSetting, and Commit writes them all back.
 */
using System;
using Microsoft.Win32;

namespace Galvetro.Mediator
{
    public abstract class RegistrySettings
    {
        protected struct UserSetting
        {
            public string name;
            public object defVal;
            public object val;

            /// <summary>
            /// The current value starts as the default until GetConfiguration replaces it.
            /// </summary>
            public UserSetting(string name, object defVal)
            {
                this.name = name;
                this.defVal = defVal;
                this.val = defVal;
            }
        }

        protected UserSetting[] userSettings;
        protected RegistryKey rootKey;
        protected string baseKeyName;

        protected string companyKeyName;
        protected string productKeyName;
       
        /// <summary>
        /// Writes every setting, including ones never changed, so untouched defaults are stored
        /// too.
        /// </summary>
        public void Commit()
        {
            using (RegistryKey ourKey = GetOurKey())
            {
                for (int i = 0; i < userSettings.Length; i++)
                {
                    ourKey.SetValue(userSettings[i].name, userSettings[i].val);
                }
            }
        }

        /// <summary>
        /// Reading is not side-effect free: any value absent from the registry is written with its
        /// default.
        /// </summary>
        protected void GetConfiguration()
        {
            using (RegistryKey ourKey = GetOurKey())
            {
                for (int i = 0; i < userSettings.Length; i++)
                {
                    userSettings[i].val = GetSetRegValue(ourKey, userSettings[i].name, userSettings[i].defVal);
                }
            }
        }

        /// <summary>
        /// Opens the base key for writing and creates the company and product subkeys if absent.
        /// The caller owns and must dispose the returned key; both callers do so with using.
        /// </summary>
        protected RegistryKey GetOurKey()
        {
            RegistryKey ourKey = null;

            using (RegistryKey baseKey = this.rootKey.OpenSubKey(this.baseKeyName, true))
            {
                using (RegistryKey basicCompanyKey = baseKey.CreateSubKey(companyKeyName))
                {
                    ourKey = basicCompanyKey.CreateSubKey(productKeyName);
                }
            }

            return ourKey;
        }

        /// <summary>
        /// Returns the stored object as read, so the registry value's type decides the type a
        /// property later casts.
        /// </summary>
        protected object GetSetRegValue(RegistryKey key, string valueName, object defVal)
        {
            object obj = key.GetValue(valueName);

            if (obj == null)
            {
                obj = defVal;
                key.SetValue(valueName, obj);
            }

            return obj;
        }

        /// <summary>
        /// Lookup is a linear scan with exact, case-sensitive names; an unknown name throws rather
        /// than returning null.
        /// </summary>
        protected object GetUserSetting(string name)
        {
            for (int i = 0; i < userSettings.Length; i++)
            {
                if (userSettings[i].name == name)
                {
                    return userSettings[i].val;
                }
            }

            throw new ApplicationException("Bad registry setting name " + name);
        }

        /// <summary>
        /// Changes only the in-memory value; nothing reaches the registry until Commit.
        /// </summary>
        protected void SetUserSetting(string name, object val)
        {
            for (int i = 0; i < userSettings.Length; i++)
            {
                if (userSettings[i].name == name)
                {
                    userSettings[i].val = val;
                    return;
                }
            }

            throw new ApplicationException("Bad registry setting name " + name);
        }
    }

    public class MediatorRegistrySettings : RegistrySettings
    {
        public MediatorRegistrySettings()
        {
            this.rootKey = Registry.LocalMachine;
            this.baseKeyName = "SOFTWARE";

            this.companyKeyName = "Galvetro";
            this.productKeyName = "Mediator";

            // Defaults: empty address, port 5059, trace level 4, a log path, and DetectNAT stored
            // as the integer 1.
            this.userSettings = new UserSetting[]{
                                                     new UserSetting("MediatorAddress", String.Empty),
                                                     new UserSetting("MediatorPort", 5059),
                                                     new UserSetting("TraceLevel", 4),
                                                     new UserSetting("TraceLog", @"C:\lanneren.log"),
                                                     new UserSetting("DetectNAT", 1)
                                                 };

            // Constructing this object therefore touches the registry key and may write defaults.
            this.GetConfiguration();
        }

        public string MediatorAddress
        {
            get
            {
                return (string)GetUserSetting("MediatorAddress");
            }
            set
            {
                SetUserSetting("MediatorAddress", value);
            }
        }

        public int MediatorPort
        {
            get
            {
                return (int)GetUserSetting("MediatorPort");
            }
            set
            {
                SetUserSetting("MediatorPort", value);
            }
        }

        /// <summary>
        /// Exposed as TraceFilename but stored under the value name TraceLog.
        /// </summary>
        public string TraceFilename
        {
            get
            {
                return (string)GetUserSetting("TraceLog");
            }
            set
            {
                SetUserSetting("TraceLog", value);
            }
        }

        public int TraceLevel
        {
            get
            {
                return (int)GetUserSetting("TraceLevel");
            }
            set
            {
                SetUserSetting("TraceLevel", value);
            }
        }

        public bool DetectNAT
        {
            get
            {
                // Any nonzero value reads as true, e.g. 2 gives true; only 0 gives false.
                return ((int)GetUserSetting("DetectNAT")) == 0 ? false : true;
            }
            set
            {
                // Written as 0 or 1 so the registry keeps an integer.
                SetUserSetting("DetectNAT", value == false ? 0 : 1);
            }
        }
    }
}
