using System;
using System.Collections.Generic;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.LogicalLicenses;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenses;

// The licence classes an application hands the licence handler: factories and licences named in
// the configuration's settings, found by reflection in this assembly.
namespace UpdateFPGA.Tests
{
    /// <summary>
    /// The model's factory: the model bundle, which enables five hardware options, and definitions.
    /// </summary>
    public class TestModelLicenceFactory : PhysicalLicenseFactoryBase, IModelPhysicalLicenseFactory
    {
        public override IEnumerable<IPhysicalLicenseCreationInfo> LicenseList
        {
            get
            {
                FirmwareVersionIdentifier from = new FirmwareVersionIdentifier("A.10.00");
                return new IPhysicalLicenseCreationInfo[]
                {
                    new PhysicalLicenseCreationInfo(ModelNumber, "1.000", "Model bundle", bundledLicenses: new[]
                    {
                        new PhysicalLicenseBundleEntryInfo("N9030B-B25", "1.000", from),
                        new PhysicalLicenseBundleEntryInfo("N9030B-P03", "1.000", from),
                        new PhysicalLicenseBundleEntryInfo("N9030B-B40", "1.000", from),
                        new PhysicalLicenseBundleEntryInfo("N9030B-B10", "1.000", from),
                        new PhysicalLicenseBundleEntryInfo("N9030B-W47", "2.000", from),
                    }),
                    new PhysicalLicenseCreationInfo("N9030B-B25", "1.000", "Analysis bandwidth, 25 MHz"),
                    new PhysicalLicenseCreationInfo("N9030B-P03", "1.000"),
                    new PhysicalLicenseCreationInfo("N9030B-EXM", "*"),
                    new PhysicalLicenseCreationInfo("N9068C-2FP", "1.000", "Phase noise"),
                };
            }
        }

        public bool PassesLicenseFilter(string fwVersion, string feature, bool verbose)
        {
            return true;
        }

        public string[] ValidatingLicenses
        {
            get { return new string[0]; }
        }
    }

    /// <summary>
    /// An application's factory, loaded by LoadPhysicalLicenses.
    /// </summary>
    public class TestAppLicenceFactory : PhysicalLicenseFactoryBase
    {
        public override IEnumerable<IPhysicalLicenseCreationInfo> LicenseList
        {
            get { return new[] { new PhysicalLicenseCreationInfo("N9030B-B10", "1.000") }; }
        }
    }

    /// <summary>
    /// The source-waveform factory, named in the settings.
    /// </summary>
    public class TestSourceLicenceFactory : PhysicalLicenseFactoryBase
    {
        public override IEnumerable<IPhysicalLicenseCreationInfo> LicenseList
        {
            get { return new[] { new MultiPackPhysicalLicenseCreationInfo("N9030B-B40", "1.000") }; }
        }
    }

    /// <summary>
    /// A licence class of a hardware plug-in, found by its attribute.
    /// </summary>
    [LicensedFeature("N9030B-P03")]
    public class ReflectedP03Licence : PhysicalLicenseBase
    {
        public ReflectedP03Licence()
            : base(InstrumentServiceProvider.GetService<ILicenseHandler>(), new PhysicalLicenseCreationInfo("N9030B-P03", "1.000"), null)
        {
        }
    }

    /// <summary>
    /// A logical licence on B25 and EXM, carrying a bandwidth.
    /// </summary>
    public class TestLogicalLicence : LogicalLicenseBase
    {
        public TestLogicalLicence()
            : base("TestLogical", "1.000", new PhysicalLicenseKey("N9030B-B25", "1.000"), new PhysicalLicenseKey("N9030B-EXM", "1.000"))
        {
        }

        public override object Property
        {
            get { return new Bandwidth(); }
        }

        public class Bandwidth : ILogicalLicenseProperty<int>
        {
            public int Value
            {
                get { return 25; }
            }
        }
    }
}
