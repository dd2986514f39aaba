/*
 * Resolves paths against the folder that holds this assembly, and maps the two welding package ids
 * in the bundle to WeldingPackageIdentity values.
 */
using System;
using System.IO;

namespace draraLix.Welding.Setup.BootstrapperApplication
{
	/// <summary>
	/// A bundle application helper that allows us access to bundle engine variables 
	/// from seperate setup components that are rarely used.
	/// </summary>
	static class BundleHelper
	{
		#region Methods

		public static string GetFullPathRelativeToBundle(string relativePath)
		{
			string bundlePath = typeof(BundleHelper).Assembly.Location;
			string bundleDir = Path.GetDirectoryName(bundlePath);
			// If relativePath is already rooted, Path.Combine returns it unchanged and the bundle
			// folder is ignored.
			return Path.Combine(bundleDir, relativePath);
		}

		public static WeldingPackageIdentity GetWeldingPackageIdentity(string packageId)
		{
			WeldingPackageIdentity packageIdent = WeldingPackageIdentity.None;
			// Matching is exact and case-sensitive; any other id, including null, gives
			// WeldingPackageIdentity.None.
			if (string.Equals(packageId, "WeldingProcess32", StringComparison.Ordinal))
				packageIdent = WeldingPackageIdentity.MsiWelding32;
			else if (string.Equals(packageId, "WeldingProcess64", StringComparison.Ordinal))
				packageIdent = WeldingPackageIdentity.MsiWelding64;
			return packageIdent;
		}

		#endregion Methods
	}
}
