using System;
using System.Collections.Generic;
using Agilent.SA.LicenseCommonInterfaces;

namespace Agilent.SA.LogicalLicenseInterfaces
{
    /// <summary>
    /// Names a logical license
    /// </summary>
    public interface ILogicalLicenseId
    {
        string Feature { get; }
    }

    /// <summary>
    /// What users may read of a logical license
    /// </summary>
    public interface ILogicalLicenseInfo : ILogicalLicenseId
    {
        /// <summary>
        /// A typed value the license carries (an <see cref="ILogicalLicenseProperty{TVal}"/>), or null
        /// </summary>
        object Property { get; }
    }

    /// <summary>
    /// A typed value carried by a logical license
    /// </summary>
    public interface ILogicalLicenseProperty<TVal> where TVal : IComparable
    {
        TVal Value { get; }
    }

    /// <summary>
    /// A feature-level license derived from the states of the physical licenses it depends on
    /// </summary>
    public interface ILogicalLicense : ILogicalLicenseInfo
    {
        string VersionText { get; }

        /// <summary>
        /// True while the license is authorized
        /// </summary>
        bool State { get; }

        /// <summary>
        /// The public key token of the assembly that defines the license
        /// </summary>
        string PublicKeyToken { set; }

        /// <summary>
        /// The physical licenses the state is derived from
        /// </summary>
        IEnumerable<PhysicalLicenseKey> DependentLicenses { get; }

        /// <summary>
        /// Raised when the state changes
        /// </summary>
        event EventHandler Changed;

        /// <summary>
        /// Connects the license to the license handler and evaluates it; may be called again
        /// </summary>
        void Initialize();
    }

    /// <summary>
    /// Answers for the logical licenses
    /// </summary>
    public interface ILogicalLicenseHandler
    {
        bool IsValid(string feature);
        bool IsValid(string feature, string version);
        void Subscribe(string feature, EventHandler handler);
        void UnSubscribe(string feature, EventHandler handler);
        string[] GetLicenseList();
        ILogicalLicenseInfo GetLicenseInfo(string feature);
        bool TryGetLicenseProperty<TVal>(string feature, out ILogicalLicenseProperty<TVal> property) where TVal : IComparable;
    }
}
