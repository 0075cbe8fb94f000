using System.Collections.Generic;
using Agilent.SA.InstInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.PhysicalLicenses
{
    /// <summary>
    /// The naming templates of features named "BASEID-OPTION", such as "N9030B-B25" (the option B25
    /// of the model N9030B): the base id is the text before the first '-', the option and the
    /// license group the text after it (the base id when there is none). No prefix or generation
    /// is split off the base id.
    /// </summary>
    public class PhysLicFeatureTemplates : IFeatureToFeatureData
    {
        private readonly Dictionary<string, Template> _templates = new Dictionary<string, Template>();

        /// <summary>
        /// Serves the templates as the IFeatureToFeatureData service, unless the application serves its own
        /// </summary>
        public static void Serve()
        {
            if (InstrumentServiceProvider.GetService<IFeatureToFeatureData>() == null)
            {
                InstrumentServiceProvider.AddService<IFeatureToFeatureData>(new PhysLicFeatureTemplates());
            }
        }

        public IPhysLicFeatureTemplateData FindFeature(string feature)
        {
            lock (_templates)
            {
                Template template;
                if (!_templates.TryGetValue(feature, out template))
                {
                    template = new Template(feature);
                    _templates.Add(feature, template);
                }
                return template;
            }
        }

        private sealed class Template : IPhysLicFeatureTemplateData, IPhysLicFeatureResolvedData
        {
            private readonly string _feature;

            public Template(string feature)
            {
                _feature = feature;
                string[] parts = feature.Split(new[] { '-' }, 2);
                BaseId = parts[0];
                Option = parts.Length > 1 ? parts[1] : string.Empty;
                LicenseGroupId = Option.Length > 0 ? Option : BaseId;
            }

            public string BaseId { get; private set; }
            public string LicenseGroupId { get; private set; }
            public string Option { get; private set; }

            public bool UsesPrefix
            {
                get { return false; }
            }

            public bool PrefixIsDynamic
            {
                get { return false; }
            }

            public string Prefix
            {
                get { return string.Empty; }
            }

            public bool UsesGeneration
            {
                get { return false; }
            }

            public string Generation
            {
                get { return string.Empty; }
            }

            public IPhysLicFeatureResolvedData ResolveFields(string feature)
            {
                return feature == _feature ? this : new Template(feature);
            }
        }
    }
}
