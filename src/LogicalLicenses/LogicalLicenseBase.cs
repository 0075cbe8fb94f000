using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.LogicalLicenses
{
    /// <summary>
    /// Base of the logical licenses the license handler loads by reflection. A logical license
    /// follows the physical licenses it depends on: <see cref="Initialize"/> finds the license
    /// handler (the ILicenseHandler service), subscribes to those licenses, including ones defined
    /// later, and evaluates; every change of one of them evaluates again. By default the license is
    /// authorized while any of them is in an active state; a derived license may override
    /// <see cref="Evaluate"/>. Changes arrive on the threads that make them.
    /// </summary>
    public abstract class LogicalLicenseBase : ILogicalLicense, IDisposable
    {
        #region Fields + Properties

        private readonly List<PhysicalLicenseKey> _dependentLicenses;
        private readonly HashSet<IPhysicalLicense> _subscribedLicenses = new HashSet<IPhysicalLicense>();
        private ILicenseHandler _licenseHandler;

        public string Feature { get; private set; }
        public string VersionText { get; private set; }
        public string PublicKeyToken { get; set; }

        /// <summary>
        /// True while the license is authorized, as last evaluated
        /// </summary>
        public bool State { get; private set; }

        /// <summary>
        /// A typed value the license carries; none by default
        /// </summary>
        public virtual object Property
        {
            get { return null; }
        }

        public IEnumerable<PhysicalLicenseKey> DependentLicenses
        {
            get { return _dependentLicenses; }
        }

        public event EventHandler Changed;

        #endregion

        protected LogicalLicenseBase(string feature, string versionText, params PhysicalLicenseKey[] dependentLicenses)
        {
            Feature = feature;
            VersionText = versionText;
            _dependentLicenses = new List<PhysicalLicenseKey>(dependentLicenses);
        }

        #region Methods

        public void Initialize()
        {
            Dispose();
            _licenseHandler = InstrumentServiceProvider.GetService<ILicenseHandler>();
            if (_licenseHandler != null)
            {
                foreach (PhysicalLicenseKey key in _dependentLicenses)
                {
                    _licenseHandler.SubscribeToPhysicalLicenseGroup(key.Feature, GroupByEnum.Feature, OnGroupChanged);
                    Follow(_licenseHandler.GetPhysicalLicenseInfo(key) as IPhysicalLicense);
                }
            }
            Reevaluate();
        }

        /// <summary>
        /// The state of the dependent license; NotInstalled when it is not defined
        /// </summary>
        protected PhysicalLicenseState GetDependentState(PhysicalLicenseKey key)
        {
            IPhysicalLicenseInfo info = _licenseHandler == null ? null : _licenseHandler.GetPhysicalLicenseInfo(key);
            return info == null ? PhysicalLicenseState.NotInstalled : info.State;
        }

        /// <summary>
        /// The state the license should have now: by default, whether any dependent license is active
        /// </summary>
        protected virtual bool Evaluate()
        {
            return _dependentLicenses.Any(key => GetDependentState(key).IsActive());
        }

        /// <summary>
        /// Raises <see cref="Changed"/>
        /// </summary>
        protected void OnChanged()
        {
            EventHandler changed = Changed;
            if (changed != null)
            {
                changed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Stops following the dependent licenses
        /// </summary>
        public void Dispose()
        {
            lock (_subscribedLicenses)
            {
                foreach (IPhysicalLicense license in _subscribedLicenses)
                {
                    license.Changed -= OnPhysicalLicenseChanged;
                }
                _subscribedLicenses.Clear();
            }
            if (_licenseHandler != null)
            {
                foreach (PhysicalLicenseKey key in _dependentLicenses)
                {
                    _licenseHandler.UnSubscribeToPhysicalLicenseGroup(key.Feature, OnGroupChanged);
                }
            }
        }

        private void Reevaluate()
        {
            bool state = Evaluate();
            if (state != State)
            {
                State = state;
                OnChanged();
            }
        }

        private void Follow(IPhysicalLicense license)
        {
            lock (_subscribedLicenses)
            {
                if (license != null && _subscribedLicenses.Add(license))
                {
                    license.Changed += OnPhysicalLicenseChanged;
                }
            }
        }

        private void OnGroupChanged(string groupKey, PhysicalLicenseKey licKey, IPhysicalLicense license, PhysicalLicenseEventType eventType)
        {
            if (eventType == PhysicalLicenseEventType.Added)
            {
                Follow(license);
            }
            Reevaluate();
        }

        private void OnPhysicalLicenseChanged(PhysicalLicenseKey key, PhysicalLicenseChangedEventArgs args)
        {
            Reevaluate();
        }

        #endregion
    }
}
