// Stand-in for Inedo.UPack, which is not served here.
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Inedo.UPack.Packaging
{
    public sealed class UniversalPackage : IDisposable
    {
        private const string ContentPrefix = "package/";
        private readonly ZipArchive archive;

        public UniversalPackage(Stream stream)
        {
            this.archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var manifestEntry = this.archive.GetEntry("upack.json") ?? throw new InvalidDataException("The package has no upack.json.");
            using (var reader = new StreamReader(manifestEntry.Open()))
            {
                var manifest = JObject.Parse(reader.ReadToEnd());
                this.Group = (string)manifest["group"];
                this.Name = (string)manifest["name"];
                this.Version = UniversalPackageVersion.Parse((string)manifest["version"]);
            }
        }

        public string Group { get; }
        public string Name { get; }
        public UniversalPackageVersion Version { get; }

        public async Task ExtractContentItemsAsync(string targetPath)
        {
            foreach (var entry in this.archive.Entries)
            {
                if (!entry.FullName.StartsWith(ContentPrefix, StringComparison.Ordinal))
                    continue;

                var path = Path.Combine(targetPath, entry.FullName.Substring(ContentPrefix.Length));
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(path);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var source = entry.Open())
                using (var target = File.Create(path))
                {
                    await source.CopyToAsync(target);
                }
            }
        }

        public void Dispose()
        {
            this.archive.Dispose();
        }
    }
}
