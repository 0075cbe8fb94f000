using System;
using System.Diagnostics;
using System.Reflection;

using Keysight.SA.InstConfInterfaces;



namespace Xsa.InstConfiguration
{
    /// <summary>
    /// The singleton xSA configuration instance, that holds the actual configuration
    /// shouldn't be replaced once it's created.  All code should access it
    /// through the setup class
    /// </summary>
    /// <remarks>
    /// Note - this class in compiled both into the SIN level library, and the sa program.
    /// There should be only one instance.
    /// Note that this class includes some code to handle multiple instances, as earlier
    /// versions had this code (behind the scenes) replacing the instance.  This is no longer
    /// allowed, as it causes problems with some licensing maintenance implementations.  However,
    /// the code to allow multiple singletons is still there - to aid in debugging
    /// </remarks>
    internal abstract class XsaConfigInstanceBase
    {
        /// <summary>
        /// Set once by the first constructor to get past the duplicate check, and cleared only by
        /// ResetStatics. Later constructions leave it pointing at the first object.
        /// </summary>
        private static XsaConfigInstanceBase _theInstance = null;
        /// <summary>
        /// One lock guards the instance field and every read of it, so construction and the
        /// accessors never see a half-built singleton.
        /// </summary>
        private static object _stateLock = new object();

        private IxSAConfiguration _publicInterface;
        private IxSAConfigMaintenance _maintenanceInterface;

        /// <summary>
        /// Lock/monitor to block a thread from entering a code block until another thread is
        /// done executing a piece of code containing calls to xSAConfigInstanceBase.TheInstance.XXX
        /// </summary>
        protected static object StateLock
        {
            // Derived classes lock on this same object, so their blocks serialize with
            // construction and the accessors here.
            get { return _stateLock; }
        }

        /// <summary>
        /// Runs once per AppDomain, before any instance constructor. The authentication key must be
        /// registered and flagged here, because the instance constructor checks
        /// AuthKeyInstSetupDone.
        /// </summary>
        static XsaConfigInstanceBase()
        {
            // verify the setup is ok
            if (!MaintenanceSetup.ChallengeCodeInstSetupDone)
            {
                RegAndConfigHelper.ReportDebugStatus("Interface Setup", "Setup is out of order");
            }

            // SetupAuthKey skips names that already have an entry, so running this in a second
            // library that compiles this class adds no duplicate.
            XsaConfigInstanceBase.MaintenanceSetup.SetupAuthKey(MaintenanceSetup.XsaConfigMaintenanceName,
                                                                Xsa.SystemConfig.MangledKeyConstants.Key9_IF,
                                                                Xsa.SystemConfig.MangledKeyConstants.Key9_BR);

            // Raised only after the key is added. The instance constructor reports a setup error
            // if it finds this flag still false.
            XsaConfigInstanceBase.MaintenanceSetup.SetAuthInstDone();
        }
        
        /// <param name="currentConfig">Instrument's configuration file stored in ACAT</param>
        /// <param name="configFile">Instrument's configuration file (XML).</param>
        /// <param name="racHelper">The protected regandconfig instance</param>
        /// <remarks>set the racHelper only the first time. If already set then allow the racHelper 
        /// to be null</remarks>
        protected XsaConfigInstanceBase(string currentConfig, string configFile, IRacHelper racHelper=null)
        {
            // Assigned on every construction, including one that is rejected later as a duplicate,
            // so a null helper passed here replaces the current one.
            RegAndConfigHelper.Implementation = racHelper;  // singleton instance per app

            // verify the setup is ok
            if (!XsaConfigInstanceBase.MaintenanceSetup.AuthKeyInstSetupDone)
            {
                RegAndConfigHelper.ReportDebugStatus("Interface Setup", "Setup is out of order");
            }


            // add the key for the instance, in case one doesn't already exist
            if (!Xsa.SystemConfig.AuthenticationService.Instance.HasValidator(MaintenanceSetup.XsaConfigMaintenanceName))
            {
                // Registered before the lock. GenerateAuthCode further down looks up a validator
                // under this same name.
                Xsa.SystemConfig.AuthenticationService.Instance.AddValidator(
                                MaintenanceSetup.XsaConfigMaintenanceName,
                                Xsa.SystemConfig.MangledKeyConstants.Key9_IR);
            }



            lock (_stateLock)
            {
                // A second construction is reported with its stack trace and then abandoned. That
                // object's own interface fields stay null, and the first singleton is kept.
                if (_theInstance != null)
                {
                    StackTrace st = new StackTrace(true);

                    RegAndConfigHelper.PostDebugWarning("XsaConfigInstanceBase.CreateInstance()",
                                                        false,
                                    "Singleton XsaConfigInstanceBase has already been created" +
                                    Environment.NewLine + Environment.NewLine +
                                    "Stack Trace:" + Environment.NewLine +
                                    st.ToString());
                    return;
                }

                // create the singleton instance
                _theInstance = this;

                // create the ideal/target instrument configuration
                if (xSAConfigMaintenance.IsLoaded)
                {
                    // Reuses a configuration that is already loaded instead of creating it again,
                    // so the singleton can be rebuilt after ResetStatics.
                    _publicInterface = xSAConfigMaintenance.GetReadOnlyInterface();
                }
                else
                {
                    _publicInterface = xSAConfigMaintenance.CreateInstance(currentConfig, configFile);
                }

                // set up the ability to maintain it
                uint cc = xSAConfigMaintenance.GetChallengeCode();
                // Order matters here. The challenge code must be read first, and the auth code is
                // derived from it, this assembly's full name, and the registered name. Only that
                // auth code unlocks the maintenance interface.
                uint ac = Xsa.SystemConfig.AuthenticationService.Instance.GenerateAuthCode(
                                Assembly.GetExecutingAssembly().FullName,
                                cc,
                                MaintenanceSetup.XsaConfigMaintenanceName);

                _maintenanceInterface = xSAConfigMaintenance.GetMaintenanceInterface(ac);

            }  // end lock
        }


        /// <summary>
        /// Gets the read only public configuration interface (ideal instrument interface)
        /// </summary>
        public IxSAConfiguration PublicInterface
        {
            get 
            {
                lock (_stateLock)
                {
                    if (_theInstance == null)
                    {
                        RegAndConfigHelper.PostDebugWarning(
                            "XsaConfigInstanceBase.Instance",
                            false,
                            "Singleton XsaConfigInstanceBase has not yet been created");
                        return null;
                    }

                    // Reads through the singleton, not this object, so any instance, even a
                    // rejected duplicate, returns the shared interface.
                    return _theInstance._publicInterface;
                }
            }
        }

        /// <summary>
        /// Gets the protected configuration maintenance interface 
        /// </summary>
        public IxSAConfigMaintenance MaintenanceInterface
        {
            get
            {
                lock (_stateLock)
                {
                    if (_theInstance == null)
                    {
                        RegAndConfigHelper.PostDebugWarning(
                            "XsaConfigInstanceBase.Instance",
                            false,
                            "Singleton XsaConfigInstanceBase has not yet been created");
                        return null;
                    }

                    // Same as PublicInterface: the result always comes from the singleton, never
                    // from this object's own field.
                    return _theInstance._maintenanceInterface;
                }
            }
        }

        /// <summary>
        /// Retrieve a reference to the singleton instance of
        /// xSAConfigInstanceBase.
        /// </summary>
        /// <returns>The Singleton xSAConfigInstanceBase</returns>
        /// <remarks>Should be used only by derived classes, outside classes should use PublicInterface</remarks>
        protected static XsaConfigInstanceBase TheInstance
        {
            get { lock (_stateLock) { return _theInstance; } }
        }

        /// <summary>
        /// Retrieve whether or not XsaConfigInstanceBase has been loaded (created).
        /// </summary>
        /// <returns>Whether or not configuration has been loaded (created).</returns>
        protected static bool ConfigIsLoaded
        {
            get
            {
                lock (_stateLock)
                {
                    if (_theInstance == null)
                    {
                        // False until a constructor has claimed the singleton, even if the
                        // configuration itself is already loaded.
                        return false;
                    }

                    return xSAConfigMaintenance.IsLoaded;
                }
            }
        }


        /// <summary>
        /// used for unit testing - resets the statics to their default value (nulls) 
        /// </summary>
        internal static void ResetStatics()
        {
            lock (_stateLock)
            {
                // Disposes the singleton only if a derived type implements IDisposable. The base
                // class holds nothing that needs disposing.
                if (_theInstance is IDisposable)
                {
                    ((IDisposable)_theInstance).Dispose();
                }

                _theInstance = null;
                // Runs inside the lock, so no accessor can see the singleton cleared while the
                // other static state is only partly reset.
                InstConfigStaticResetter.Reset();
            }
        }


        /// <summary>
        /// Converts the state of the configuration object to a string.
        /// </summary>
        /// <returns>The state of the configuration object.</returns>
        public override string ToString()
        {
            return ToString(false, false);
        }


        /// <summary>
        /// Converts the state of the configuration object to a string.
        /// </summary>
        /// <returns>The state of the configuration object.</returns>
        public string ToString(bool verbose, bool includeProcessConfigs)
        {
            // Falls back to a short read-only summary. The maintenance view, when present,
            // replaces it with its own fuller text.
            string retVal = 
                _publicInterface == null
                ? "<null>"
                : string.Format("[R/O] {0}, {1}, {2}",
                    _publicInterface.ModelNumber, _publicInterface.SerialNumber,
                    _publicInterface.CurrentProcessConfigName);

            if (_maintenanceInterface != null)
            {
                retVal = _maintenanceInterface.ToString(verbose, includeProcessConfigs);
            }

            return retVal;
        }

        #region Configuration Setup
        /// <summary>
        /// This class sets up the configuration object.  This process had to be done in a
        /// class (or function) so that it would be done in the order that it has to be done.

        /// </summary>
        internal static class MaintenanceSetup
        {
            /// <summary>
            /// Shared key name for the authentication key, the challenge-code key and the
            /// validator. All three lookups must use this same string.
            /// </summary>
            internal const string XsaConfigMaintenanceName = "xSAInstConfig-inst";

            #region feature setup

            /// <summary>
            /// Property to indicate if secret key has been set
            /// </summary>
            internal static bool ChallengeCodeInstSetupDone { get; private set; }

            /// <summary>
            /// Property to indicate if authentication key has been set
            /// </summary>
            internal static bool AuthKeyInstSetupDone { get; private set; }

            #endregion


            /// <summary>
            /// Initializes members of the MaintenanceSetup class.
            /// </summary>
            /// <remarks>
            /// Any specific strings, constants, and functionality that needs to be secure
            /// is obfuscated using KeyMangler utilities. The information obfuscated within the
            /// mangling template are accessible across all products
            /// </remarks>
            static MaintenanceSetup()
            {
                // The static constructor runs on the first access to any member, including the
                // flag check in the outer static constructor, so the challenge-code key always
                // exists before the auth key is added.
                SetupCCKey(
                    XsaConfigMaintenanceName,
                    Xsa.SystemConfig.MangledKeyConstants.Key9_HI,
                    Xsa.SystemConfig.MangledKeyConstants.Key9_BF);
                ChallengeCodeInstSetupDone = true;
            }

            /// <summary>
            /// Adds a key entry
            /// </summary>
            /// <param name="name">name of the app or class</param>
            /// <param name="ifKey">the IF key from MangkedConstants</param>
            /// <param name="brKey">the BR key from MangkedConstants</param>
            internal static void SetupAuthKey(string name, int[] ifKey, byte[] brKey)
            {
                if (!Xsa.SystemConfig.AuthenticationService.HasKeyEntry(name))
                {
                    Xsa.SystemConfig.AuthenticationService.AddKey(name, ifKey, brKey);
                }
            }

            private static void SetupCCKey(string name, int[] hi, byte[] bf)
            {
                // A new random value is drawn on every call, but it is stored only when no key
                // exists yet under this name.
                int rs = Xsa.SystemConfig.KeyMangler.GenericRandomSequence.Next();
                if (!Xsa.SystemConfig.ChallengeCodeEntry.KeyExists(name))
                {
                    Xsa.SystemConfig.ChallengeCodeEntry.AddKey(name, rs, hi, bf);
                }
            }


            /// <summary>
            /// Marks the authentication key setup as done
            /// </summary>
            internal static void SetAuthInstDone()
            {
                // Set only through this method, after SetupAuthKey has run.
                XsaConfigInstanceBase.MaintenanceSetup.AuthKeyInstSetupDone = true;
            }
        }
        #endregion
    }
}
