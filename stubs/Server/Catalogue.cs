// Stand-in for the product's web service (see Program.cs): the catalogue the store serves, read
// from the folder given as --catalogue DIR. Each app package is a zip as the add-in unpacks it into
// its apps folder: <namespace>.xml (the manifest) at the root and the app's files under
// <namespace>\. A package may have a sidecar <package>.json: {"category": "...", "price": 499,
// "currency": "EUR"}; a price above 0 makes it a paid app. update-<version>.zip files are
// updates of the add-in itself (the version check offers the highest).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class Catalogue
    {
        public class Package
        {
            public string File, Namespace, Title, Description, Version, Category, Currency, Hash;
            public int Id, VersionId, Price;
            public DateTime ReleasedAt;
        }

        public class Update
        {
            public string File, Version, Hash;
            public DateTime CreatedAt;
        }

        public readonly List<Package> Packages = new List<Package>();
        public readonly List<Update> Updates = new List<Update>();

        public Catalogue(string folder)
        {
            if (folder == null)
                return;
            foreach (string file in Directory.GetFiles(folder, "*.zip").OrderBy(f => f, StringComparer.Ordinal))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (name.StartsWith("update-"))
                {
                    Updates.Add(new Update { File = file, Version = name.Substring("update-".Length), Hash = Sha1(file), CreatedAt = System.IO.File.GetLastWriteTimeUtc(file) });
                    continue;
                }
                Package package = Read(file);
                Packages.Add(package);
                Console.WriteLine("Catalogue: " + package.Namespace + " " + package.Version + (package.Price > 0 ? " (" + package.Price + " " + package.Currency + ")" : " (free)"));
            }
        }

        /// <summary>The package's identity from its manifest (ModulePrefs), its sidecar and its SHA-1.</summary>
        private static Package Read(string file)
        {
            XElement prefs;
            using (ZipArchive zip = ZipFile.OpenRead(file))
            {
                ZipArchiveEntry manifest = zip.Entries.FirstOrDefault(e => !e.FullName.Contains("/") && !e.FullName.Contains("\\") && e.FullName.EndsWith(".xml"));
                if (manifest == null)
                    throw new InvalidDataException(file + " holds no <namespace>.xml at its root");
                using (Stream stream = manifest.Open())
                    prefs = XDocument.Load(stream).Descendants("ModulePrefs").First();
            }
            var package = new Package
            {
                File = file,
                Namespace = (string)prefs.Attribute("namespace"),
                Title = (string)prefs.Attribute("title"),
                Description = (string)prefs.Attribute("description"),
                Version = (string)prefs.Attribute("version"),
                Id = (int)prefs.Attribute("id"),
                VersionId = (int)prefs.Attribute("versionId"),
                Hash = Sha1(file),
                ReleasedAt = System.IO.File.GetLastWriteTimeUtc(file)
            };
            string sidecar = Path.ChangeExtension(file, ".json");
            if (System.IO.File.Exists(sidecar))
            {
                JObject extra = JObject.Parse(System.IO.File.ReadAllText(sidecar));
                package.Category = (string)extra["category"];
                package.Price = (int?)extra["price"] ?? 0;
                package.Currency = (string)extra["currency"];
            }
            return package;
        }

        /// <summary>Category names in name order; a category's id is its place in that order, from 1.</summary>
        public List<string> Categories()
        {
            return Packages.Where(p => p.Category != null).Select(p => p.Category).Distinct().OrderBy(c => c, StringComparer.Ordinal).ToList();
        }

        public Package ById(int id)
        {
            return Packages.FirstOrDefault(p => p.Id == id);
        }

        public static string Sha1(string file)
        {
            using (var stream = System.IO.File.OpenRead(file))
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(stream).Select(b => b.ToString("x2")));
        }
    }
}
