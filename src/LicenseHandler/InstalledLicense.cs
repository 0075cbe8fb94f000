namespace Agilent.SA.LicenseHandler
{
    using Keysight.Ccl.Licensing.Api.Full;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using Agilent.SA.LicenseCommonInterfaces;

    #region InstalledLicense Class

    /// <summary>
    /// A license (feature/version) that has been installed on this machine
    /// </summary>
    internal class InstalledLicense : LicenseInfoBase
    {
        #region Constructors

        /// <summary>
        /// Constructs an InstalledLicense from an AgilentLicense.
        /// </summary>
        /// <param name="alpLicense">the license reference from ALP</param>
        /// <param name="alpDisposed">reports whether ALP has already been disposed</param>
        public InstalledLicense(AgilentLicense alpLicense, Func<bool> alpDisposed)
            : base(new PhysicalLicenseKey(alpLicense.Feature, alpLicense.Version), LicenseSourceEnum.ALP)
        {
            License = alpLicense;
            IsAlpDisposed = alpDisposed;
        }   //InstalledLicense(AgilentLicense)

        #endregion

        #region Fields + Properties

        /// <summary>
        /// Starts Uninitialized and is set once, to Valid or Invalid, by the first successful
        /// Validate; later calls return the stored state without asking ALP again.
        /// </summary>
        private InstalledLicenseValidationEnum _validationState;
        private Func<bool> IsAlpDisposed;

        /// <summary>
        /// Static, so one lock guards the state of every instance and the shared cache below;
        /// Validate and ValidationState check whether the lock is already held before entering it
        /// again.
        /// </summary>
        private static ReaderWriterLockSlim _stateLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Last validation result per key, shared by all instances, so a license object created
        /// after ALP is disposed can still report the state found earlier for the same feature and
        /// version.
        /// </summary>
        private static SortedDictionary<PhysicalLicenseKey, InstalledLicenseValidationEnum> _previouslyValidatedLicenses = new SortedDictionary<PhysicalLicenseKey, InstalledLicenseValidationEnum>();

        /// <summary>
        /// Gets the feature name
        /// </summary>
        public override string Feature
        {
            get
            {
                return License.Feature;
            }
        }   //Feature

        /// <summary>
        /// Gets the underlying ALP license license
        /// </summary>
        public AgilentLicense License { get; private set; }

        /// <summary>
        /// Gets the version
        /// </summary>
        public override string Version
        {
            get
            {
                return License.Version;
            }
        }   //Version

        /// <summary>
        /// Gets a value indicating whether the underlying ALP license license is valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                InstalledLicenseValidationEnum state = ValidationState;
                // Validation is lazy; only the first query on an instance calls ALP.
                if (state == InstalledLicenseValidationEnum.Uninitialized)
                    state = Validate();
                return (state == InstalledLicenseValidationEnum.Valid);
            }
        }   //IsValid

        /// <summary>
        /// Gets the current validation state thread-safely.
        /// </summary>
        public InstalledLicenseValidationEnum ValidationState
        {
            get
            {
                // Returning directly when a read lock is already held avoids entering the read
                // lock a second time on a non-recursive lock.
                if (_stateLock.IsReadLockHeld)
                    return _validationState;

                _stateLock.EnterReadLock();
                try
                {
                    return _validationState;
                }
                finally
                {
                    _stateLock.ExitReadLock();
                }
            }
        }   //ValidationState

        #endregion

        #region Methods

        /// <summary>
        /// Calls ALP's Validate method and returns the result. Caches the result.
        /// </summary>
        /// <returns>ALP's validation result</returns>
        public InstalledLicenseValidationEnum Validate()
        {
            string errorMessage = null;
            // An upgradeable read lock is taken so that the state can be read and then written
            // under the same hold; it is skipped if the caller already holds it or the write lock.
            bool exitUpgradeableReadLock = false;   // This object is read- then potentially write-mode
            if (!(_stateLock.IsUpgradeableReadLockHeld || _stateLock.IsWriteLockHeld))
            {
                _stateLock.EnterUpgradeableReadLock();
                exitUpgradeableReadLock = true;
            }
            try
            {
                // After disposal ALP cannot be called, so an uninitialized instance takes the
                // shared last known state for its key, or stays Uninitialized when there is none,
                // and IsValid then reports false.
                if (IsAlpDisposed())
                {
                    if (_validationState == InstalledLicenseValidationEnum.Uninitialized)
                    {
                        if (_previouslyValidatedLicenses.ContainsKey(Key))
                        {
                            _validationState = _previouslyValidatedLicenses[Key];
                            if (LicenseHandler.DebugSwitch.TraceInfo)
                                errorMessage = String.Format("TryValidate('{0}', '{1}') ALP Disposed, using last known validation state => {2}", Feature, Version, _validationState);
                        }
                        else
                        {
                            if (LicenseHandler.DebugSwitch.TraceInfo)
                                errorMessage = String.Format("TryValidate('{0}', '{1}') ALP Disposed, unable to validate => {2}", Feature, Version, _validationState);
                        }
                    }
                    return _validationState;
                }

                // If we already have a validation state, just return it. If we need to validate, store it in _validationState locally.
                if (_validationState == InstalledLicenseValidationEnum.Uninitialized)
                {
                    // The write lock is taken only when ALP must actually be called, keeping
                    // readers unblocked while the state is already known.
                    bool exitWriteLock = false;   // Will either already be held or be acquired here
                    if (!_stateLock.IsWriteLockHeld)
                    {
                        _stateLock.EnterWriteLock();
                        exitWriteLock = true;
                    }
                    try
                    {
                        // Both the instance and the shared cache are updated, so instances created
                        // after ALP is disposed get this result.
                        _validationState = AgilentLicenseProvider.TryValidate(License.Feature, License.Version) ? InstalledLicenseValidationEnum.Valid : InstalledLicenseValidationEnum.Invalid;
                        if (_previouslyValidatedLicenses.ContainsKey(Key))
                            _previouslyValidatedLicenses[Key] = _validationState;
                        else
                            _previouslyValidatedLicenses.Add(Key, _validationState);

                        if (LicenseHandler.DebugSwitch.TraceInfo)
                            errorMessage = String.Format("TryValidate('{0}', '{1}') => {2}", Feature, Version, _validationState);
                    }
                    catch (Exception ex)
                    {
                        // On an exception the state stays Uninitialized and is logged whatever the
                        // trace level, so the next call tries ALP again.
                        errorMessage = String.Format("{0} in TryValidate('{1}', '{2}'): {3}", ex.GetType().Name, Feature, Version, ex.Message);
                    }
                    finally
                    {
                        if (exitWriteLock)
                            _stateLock.ExitWriteLock();
                    }
                }
                return _validationState;
            }
            finally
            {
                if (exitUpgradeableReadLock)
                    _stateLock.ExitUpgradeableReadLock();

                // Tracing happens after the locks are released, keeping the locked section short.
                if (!String.IsNullOrEmpty(errorMessage))
                    Trace.WriteLine(errorMessage, LicenseHandler.DebugSwitch.DisplayName);
            }
        }   //Validate()

        /// <summary>
        /// Returns a string representation of this instance.
        /// </summary>
        /// <returns>a human-readable string representation of this instance</returns>
        public override string ToString()
        {
            return $"{base.ToString()}, {_validationState}";
        }   //ToString()

        #endregion
    }   //InstalledLicense Class

    #endregion
}
