/*
 * Holds build stamp, product version and company name strings as compile-time constants.
 */
namespace Talvivel
{
    using System;
    
    /// <summary>
    /// Version and build information.
    /// </summary>
    public class Version
    {
        public const String cstrBuildDate = "Oct  6 2008";
        public const String cstrBuildTime = "11:16:43";
        /// <summary>
        /// Both version strings carry the same value.
        /// </summary>
        public const String cstrMaestroVersion = "6.40.2595";
        public const String cstrFLMVersion = "6.40.2595";
        public const String cstrCompanyNameFull = "TalviVel, Inc.";
        public const String cstrCompanyNameShort = "TalviVel";
    }
}
