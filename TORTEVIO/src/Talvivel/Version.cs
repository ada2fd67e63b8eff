/*
 * Holds compile-time string constants for the build stamp, the current Maestro and FLM versions
 * and the company names, and has no instance state.
 */
using System;

namespace Talvivel
{
	public class Version
	{
		public Version()
		{
		}

		public const string cstrBuildDate = "Oct  6 2008";

		public const string cstrBuildTime = "11:16:43";

		// latest Maestro (R3) version
		public const string cstrMaestroVersion = "6.40.2595";

		// latest FLM 6.40 (R3) version
		public const string cstrFLMVersion = "6.40.2595";

		public const string cstrCompanyNameFull = "TalviVel, Inc.";

		public const string cstrCompanyNameShort = "TalviVel";
	}
}
