/*
 * Holds the bundle's display name and its list of packages, both read by ParseFromXml from the
 * bootstrapper application data manifest. Name is null and Packages is empty until ParseFromXml is
 * called.
 */
using System;
using System.Xml.Linq;


namespace draraLix.Welding.Setup.BootstrapperApplication
{
	public sealed class Bundle
	{
		#region Fields
		#region Private

		private Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication _application;

		private PackageCollection _packages;

		#endregion
		#endregion

		#region Properties
		#region Public

		/// <summary>
		/// Gets the name of the bundle.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Gets the packages that make up the bundle.
		/// </summary>
		public PackageCollection Packages => _packages;

		#endregion
		#endregion

		#region Constructors

		internal Bundle(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication application)
		{
			_application = application;
			_packages = new PackageCollection();
		}

		#endregion Constructors

		#region Methods
		#region Internal

		internal void ParseFromXml(XDocument manifest)
		{
			// Elements and attributes are read through .Value with no null checks, so a missing
			// element or attribute throws NullReferenceException.
			XNamespace ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
			XElement bundleElement = manifest.Element(ns + "BootstrapperApplicationData");

			// Parse the <WixBundleProperties> element.
			XElement wixBundleProperties = bundleElement.Element(ns + "WixBundleProperties");
			Name = wixBundleProperties.Attribute("DisplayName").Value;

			// Loop through all the package property elements.
			foreach (XElement packageProperties in bundleElement.Elements(ns + "WixPackageProperties"))
			{
				Package package = new Package();

				package.Id = packageProperties.Attribute("Package").Value;
				package.DisplayName = packageProperties.Attribute("DisplayName").Value;

				PackageType packageType;
				// The parse ignores case; text that names no PackageType leaves the package at its
				// default type.
				if (Enum.TryParse<PackageType>(packageProperties.Attribute("PackageType").Value, true, out packageType))
					package.PackageType = packageType;

				package.Vital = packageProperties.Attribute("Vital").Value.Equals("yes", StringComparison.Ordinal);
				package.Permanent = packageProperties.Attribute("Permanent").Value.Equals("yes", StringComparison.Ordinal);

				// Each call adds to the collection without clearing it first.
				_packages.Add(package);
			}
		}

		#endregion
		#endregion
	}
}
