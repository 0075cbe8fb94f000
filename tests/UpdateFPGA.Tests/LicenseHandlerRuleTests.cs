/*
 * Checks the rules the licence handler relies on: how licence keys order and compare, how the
 * lookup table groups installed keys, when a bundle enables its entries, and how service codes are
 * checked. A fresh LicenseHandlerRun is created for each test and disposed after it. Its Start
 * builds the handler, with or without FactorySettings. B25, P03 and Fp2 are keys imported from
 * that class through the static using.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandler;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenses;
using Keysight.Ccl.Api;
using Xunit;
using static UpdateFPGA.Tests.LicenseHandlerRun;

namespace UpdateFPGA.Tests
{
    /// <summary>
    /// The rules the licence handler's jobs rest on.
    /// </summary>
    public class LicenseHandlerRuleTests : IDisposable
    {
        private readonly LicenseHandlerRun _run = new LicenseHandlerRun();

        public void Dispose()
        {
            _run.Dispose();
        }

        [Fact]
        public void KeysSortByFeatureThenAnyVersionThenVersionAndAnyVersionKeysMatchTheLatest()
        {
            // The keys use four forms: feature and version, "feature:version", feature alone and
            // "feature,version". They sort by feature, then "*", then version compared by number,
            // so 2.000 comes before 10.000 even though a text sort would put 10.000 first.
            var keys = new[] { new PhysicalLicenseKey("F", "10.000"), new PhysicalLicenseKey("F:2.000"), new PhysicalLicenseKey("F"), new PhysicalLicenseKey("E,1.000") };
            Array.Sort(keys);
            Assert.Equal(new[] { "E:1.000", "F:*", "F:2.000", "F:10.000" }, keys.Select(key => key.ToString()));
            Assert.True(new PhysicalLicenseKey("F", false).MatchAnyVersion);
            // A key copied from another equals it. A key built with "*" equals the any-version key
            // in the set. Feature comparison is case-sensitive for equality.
            Assert.Equal(new PhysicalLicenseKey("F", "2.000"), new PhysicalLicenseKey(keys[2]));
            Assert.Contains(new PhysicalLicenseKey("F", "*"), new HashSet<PhysicalLicenseKey>(keys));
            Assert.NotEqual(new PhysicalLicenseKey("f", "2.000"), keys[2]);

            LicenseHandler handler = _run.Start(FactorySettings);
            PhysicalLicenseKey anyB25 = new PhysicalLicenseKey("N9030B-B25");
            // An any-version key finds the installed B25 and resolves to its concrete key, but
            // asking for version 2.000 specifically finds nothing.
            Assert.True(handler.IsLicenseInstalled(anyB25));
            Assert.Equal(B25, handler.GetPhysicalLicenseInfo(anyB25).Key);
            Assert.False(handler.IsLicenseInstalled(new PhysicalLicenseKey("N9030B-B25", "2.000")));
            handler.InstallDiagLicenseFile("N9068C-2FP");
            handler.InstallDiagLicenseFile("N9030B-EXM:3.000");     // its definition "*" now sorts last
            Assert.Equal(PhysicalLicenseState.Enabled, handler.GetPhysicalLicenseState(new PhysicalLicenseKey("N9030B-EXM", "3.000")));
        }

        [Fact]
        public void PhysicalLicenseTableFindsGroupsByBaseIdLicenseGroupFeatureStemAndStart()
        {
            LicenseHandler handler = _run.Start(FactorySettings);
            handler.InstallDiagLicenseFile("N9068C-2FP");
            PhysicalLicenseTable table = handler.PhysicalLicenseLookupTable;
            PhysicalLicenseKey[] both = { B25, P03 };

            // BaseId lookup ignores case but matches only the part before the dash, so "B25" finds
            // nothing by BaseId.
            Assert.Equal(both, table.GetKeys("n9030b", GroupByEnum.BaseId));
            Assert.Equal(new[] { B25 }, table.GetKeys("B25", GroupByEnum.LicenseGroup));
            Assert.Equal(new[] { Fp2 }, table.GetKeys("N9068C-2FP", GroupByEnum.Feature));
            Assert.Equal(new[] { Fp2 }, table.GetKeys("N9068C", GroupByEnum.StemId));
            Assert.Equal(both, table.GetKeys("N9030B-", GroupByEnum.FeatureStartsWith));
            Assert.Empty(table.GetKeys("B25", GroupByEnum.BaseId));
            Assert.Equal(both, handler.GetPhysicalLicenseList("N9030B"));
            Assert.Equal(2, table.GetGroupLicenses("N9030B", GroupByEnum.BaseId).Count());
            // Grouping by All with a name returns nothing.
            Assert.Empty(table.GetGroupLicenses("N9030B", GroupByEnum.All));
            Assert.True(handler.IsLicenseInstalled("N9030B", GroupByEnum.ModelName));
            // N9068C is not found by model name even though a licence with that stem is installed.
            Assert.False(handler.IsLicenseInstalled("N9068C", GroupByEnum.ModelName));
        }

        [Fact]
        public void BundleEnablesAnEntryOnlyFromItsFirmwareLevelUnlessItIsAModelBundle()
        {
            LicenseHandler handler = _run.Start();
            var entries = new[]
            {
                new PhysicalLicenseBundleEntryInfo("N9030B-B25", "1.000", new FirmwareVersionIdentifier("A.00.00")),
                new PhysicalLicenseBundleEntryInfo("N9030B-P03", "1.000", new FirmwareVersionIdentifier("Z.99.99")),
            };
            // There are two separate caches so that an ordinary bundle and a bundle named after
            // the model see the same entries.
            var bundles = new BundleAuthorizedLicenseCache(null);
            var modelBundles = new BundleAuthorizedLicenseCache(null);
            var bundle = new PhysicalLicenseBaseEx(handler, new PhysicalLicenseCreationInfo("N9030B-PFB", "1.000", bundledLicenses: entries), null);
            var modelBundle = new PhysicalLicenseBaseEx(handler, new PhysicalLicenseCreationInfo("N9030B", "1.000", bundledLicenses: entries), null);
            bundle.State = modelBundle.State = PhysicalLicenseState.Enabled;
            bundles.HandleBundleAuthorizations(bundle);
            modelBundles.HandleBundleAuthorizations(modelBundle);

            Assert.True(bundles.IsValid(B25));
            Assert.False(bundles.IsValid(P03));
            // P03's entry needs firmware level Z.99.99, so the ordinary bundle does not enable it,
            // even when it is asked for by an any-version key. The model bundle enables it
            // regardless of level.
            Assert.False(bundles.IsValid(new PhysicalLicenseKey("N9030B-P03")));
            Assert.True(modelBundles.IsValid(P03));

            // The bundle's authorisations are withdrawn only after both the state change and the
            // Expired notification.
            bundle.State = PhysicalLicenseState.Expired;
            bundle.Notify(PhysicalLicenseEventType.Expired);
            Assert.False(bundles.IsValid(B25));
        }

        [Fact]
        public void ServiceCodeThatIsNoNumberChangesNothingAndAWrongOneIsAnInstrumentError()
        {
            LicenseHandler handler = _run.Start();
            // A challenge is obtained first, so a code exists that the service calls can be
            // checked against.
            uint challenge = handler.GetServiceChallengeCode();

            // Codes that are not numbers return without effect, while a numeric code that is wrong
            // throws an InstrumentException.
            handler.EnableService("N9068C-2FP", "not a code");
            handler.DisableService("N9068C-2FP", "not a code");
            Assert.Throws<InstrumentException>(() => handler.DisableService("N9068C-2FP", (challenge ^ 0x5A5A5A5Au).ToString()));
            // The service list stays empty, so none of the three calls enabled anything.
            Assert.Empty(handler.GetServiceList());
        }
    }
}
