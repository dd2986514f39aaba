/*
 * Reads what is known of a bundle from two XML files in its folder, and keeps bundle registrations
 * as one XML file each in a state folder. Load pairs each WixPackageProperties element with the
 * WixPayloadProperties elements whose Package attribute matches it. ReadAll returns an empty list
 * when the state folder does not exist. Write creates that folder and names the file after the
 * bundle id through FileOf, so writing the same id again replaces the earlier file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BurnStandIn
{
    /// <summary>
    /// What the stand-in knows of the bundle: BootstrapperApplicationData.xml (the bundle's id,
    /// upgrade code, packages and payloads) and its own Setup.bundle.xml (version, variables and
    /// the update feed), both in the bundle folder.
    /// </summary>
    public sealed class BundleData
    {
        public string Folder { get; private set; }
        public string Id { get; private set; }
        public string UpgradeCode { get; private set; }
        public Version Version { get; private set; }
        public string UpdateFeed { get; private set; }
        public IDictionary<string, string> Variables { get; private set; }
        public IList<PackageData> Packages { get; private set; }

        public static BundleData Load(string folder)
        {
            XNamespace ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
            XElement data = XDocument.Load(Path.Combine(folder, "BootstrapperApplicationData.xml")).Root;
            XElement bundle = XDocument.Load(Path.Combine(folder, "Setup.bundle.xml")).Root;
            XElement properties = data.Element(ns + "WixBundleProperties");

            return new BundleData
            {
                Folder = folder,
                Id = (string)properties.Attribute("Id"),
                UpgradeCode = (string)properties.Attribute("UpgradeCode"),
                Version = new Version((string)bundle.Attribute("Version")),
                UpdateFeed = (string)bundle.Attribute("UpdateFeed"),
                Variables = bundle.Elements("Variable").ToDictionary(v => (string)v.Attribute("Name"), v => (string)v.Attribute("Value")),
                Packages = data.Elements(ns + "WixPackageProperties").Select(p => new PackageData
                {
                    Id = (string)p.Attribute("Package"),
                    Payloads = data.Elements(ns + "WixPayloadProperties")
                        .Where(y => (string)y.Attribute("Package") == (string)p.Attribute("Package"))
                        .Select(y => new PayloadData
                        {
                            Id = (string)y.Attribute("Payload"),
                            Name = (string)y.Attribute("Name"),
                            DownloadUrl = (string)y.Attribute("DownloadUrl"),
                        }).ToList(),
                }).ToList(),
            };
        }
    }

    public sealed class PackageData
    {
        public string Id { get; set; }
        public IList<PayloadData> Payloads { get; set; }
    }

    public sealed class PayloadData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DownloadUrl { get; set; }
    }

    /// <summary>
    /// A registered bundle, kept as one file in the state folder: its id, upgrade code, version,
    /// its installed packages and the variables handed to them.
    /// </summary>
    public sealed class Registration
    {
        public string Id { get; set; }
        public string UpgradeCode { get; set; }
        public Version Version { get; set; }
        public ISet<string> Packages { get; set; } = new SortedSet<string>();
        public IDictionary<string, string> Variables { get; set; } = new SortedDictionary<string, string>();

        public static IList<Registration> ReadAll(string stateFolder)
        {
            if (!Directory.Exists(stateFolder))
            {
                return new List<Registration>();
            }

            return Directory.GetFiles(stateFolder, "*.xml").Select(file =>
            {
                XElement root = XDocument.Load(file).Root;
                return new Registration
                {
                    Id = (string)root.Attribute("Id"),
                    UpgradeCode = (string)root.Attribute("UpgradeCode"),
                    Version = new Version((string)root.Attribute("Version")),
                    Packages = new SortedSet<string>(root.Elements("Package").Select(p => (string)p.Attribute("Id"))),
                    Variables = new SortedDictionary<string, string>(root.Elements("Variable").ToDictionary(v => (string)v.Attribute("Name"), v => (string)v.Attribute("Value"))),
                };
            }).ToList();
        }

        public static string FileOf(string stateFolder, string bundleId)
        {
            return Path.Combine(stateFolder, bundleId + ".xml");
        }

        public void Write(string stateFolder)
        {
            Directory.CreateDirectory(stateFolder);
            new XDocument(new XElement("Registration",
                new XAttribute("Id", this.Id), new XAttribute("UpgradeCode", this.UpgradeCode), new XAttribute("Version", this.Version),
                this.Packages.Select(p => new XElement("Package", new XAttribute("Id", p))),
                this.Variables.Select(v => new XElement("Variable", new XAttribute("Name", v.Key), new XAttribute("Value", v.Value)))))
                .Save(FileOf(stateFolder, this.Id));
        }
    }
}
