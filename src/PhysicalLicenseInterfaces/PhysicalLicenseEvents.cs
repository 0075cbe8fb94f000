using System;
using Agilent.SA.LicenseCommonInterfaces;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>
    /// What happened to a physical license
    /// </summary>
    public enum PhysicalLicenseEventType
    {
        /// <summary>
        /// The state was re-evaluated
        /// </summary>
        None,

        /// <summary>
        /// The license was added to a group
        /// </summary>
        Added,

        /// <summary>
        /// The license was installed (or enabled by a bundle)
        /// </summary>
        Installed,

        /// <summary>
        /// The license was removed
        /// </summary>
        Removed,

        /// <summary>
        /// The license expired
        /// </summary>
        Expired,

        /// <summary>
        /// The license was authorized by the service
        /// </summary>
        Authorized,

        /// <summary>
        /// The service authorization was removed
        /// </summary>
        AuthorityRemoved,

        /// <summary>
        /// The service authorization expired
        /// </summary>
        AuthorityExpired,
    }

    /// <summary>
    /// A change of a physical license: what happened and the state it left
    /// </summary>
    public class PhysicalLicenseChangedEventArgs : EventArgs
    {
        public PhysicalLicenseChangedEventArgs(PhysicalLicenseEventType eventType, PhysicalLicenseState state)
        {
            EventType = eventType;
            State = state;
        }

        public PhysicalLicenseEventType EventType { get; private set; }

        public PhysicalLicenseState State { get; private set; }
    }

    /// <summary>
    /// Handles a change of one physical license
    /// </summary>
    public delegate void PhysicalLicenseChangeEventDelegate(PhysicalLicenseKey key, PhysicalLicenseChangedEventArgs args);

    /// <summary>
    /// Handles a license added to or removed from a group of licenses
    /// </summary>
    public delegate void PhysicalLicenseGroupChangedDelegate(string groupKey, PhysicalLicenseKey licKey, IPhysicalLicense license, PhysicalLicenseEventType eventType);
}
