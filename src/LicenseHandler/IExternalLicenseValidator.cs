namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Allows validation of feature licenses installed by an external (3rd-party) entity.
    /// </summary>
    internal interface IExternalLicenseValidator
    {
        /// <summary>
        /// Determines whether the specified feature is licensed.
        /// </summary>
        /// <param name="feature">The feature.</param>
        /// <returns><c>true</c> if the specified feature is licensed; otherwise, <c>false</c>.</returns>
        bool IsFeatureLicensed(string feature);


        /// <summary>
        /// Deletes the feature license.
        /// </summary>
        /// <param name="feature">The feature.</param>
        void DeleteFeature(string feature);
    }
}
