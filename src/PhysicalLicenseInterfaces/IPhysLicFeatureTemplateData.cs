namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>
    /// How a feature name is built: the base id (the instrument model, or the product the feature
    /// belongs to), the license group, the option code and an optional model prefix and generation
    /// </summary>
    public interface IPhysLicFeatureTemplateData
    {
        string BaseId { get; }
        string LicenseGroupId { get; }

        /// <summary>
        /// The option code, the part of the feature after the base id; empty when there is none
        /// </summary>
        string Option { get; }

        bool UsesPrefix { get; }

        /// <summary>
        /// True when the prefix is taken from the name being matched rather than from <see cref="Prefix"/>
        /// </summary>
        bool PrefixIsDynamic { get; }
        string Prefix { get; }
        bool UsesGeneration { get; }
        string Generation { get; }

        /// <summary>
        /// The template's fields filled in for the feature
        /// </summary>
        IPhysLicFeatureResolvedData ResolveFields(string feature);
    }

    /// <summary>
    /// A naming template resolved for one feature
    /// </summary>
    public interface IPhysLicFeatureResolvedData
    {
    }

    /// <summary>
    /// Finds the naming template of a feature; served through the InstrumentServiceProvider
    /// </summary>
    public interface IFeatureToFeatureData
    {
        IPhysLicFeatureTemplateData FindFeature(string feature);
    }

    /// <summary>
    /// The prefix letters of instrument model numbers: N for benchtop, M for modular instruments
    /// </summary>
    public static class PhysLicNamingConventions
    {
        /// <summary>
        /// The prefix of a model name that gives none
        /// </summary>
        public const string ModelDefaultPrefix = "N";

        /// <summary>
        /// True when the text is a model prefix
        /// </summary>
        public static bool ModelUsesPrefix(string prefix)
        {
            return prefix == "N" || prefix == "M";
        }
    }
}
