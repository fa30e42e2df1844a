// Stand-in for Inedo.UPack, which is not served here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Inedo.UPack.Packaging;
using Newtonsoft.Json.Linq;

namespace Inedo.UPack.Net
{
    public sealed class UniversalFeedClient
    {
        private readonly UniversalFeedEndpoint endpoint;
        private readonly DefaultApiTransport transport;

        public UniversalFeedClient(UniversalFeedEndpoint endpoint, DefaultApiTransport transport)
        {
            this.endpoint = endpoint;
            this.transport = transport;
        }

        public async Task<IReadOnlyList<RemoteUniversalPackageVersion>> ListPackageVersionsAsync(UniversalPackageId id)
        {
            if (this.endpoint.Uri.IsFile)
                return this.ListPackageFiles(id).Select(f => f.version).ToList();

            using (var reader = new StreamReader(await this.GetStreamAsync($"versions?group={Uri.EscapeDataString(id.Group)}&name={Uri.EscapeDataString(id.Name)}")))
            {
                return JArray.Parse(await reader.ReadToEndAsync())
                    .Select(v => new RemoteUniversalPackageVersion((string)v["group"], (string)v["name"], UniversalPackageVersion.Parse((string)v["version"])))
                    .ToList();
            }
        }

        public Task<Stream> GetPackageStreamAsync(UniversalPackageId id, UniversalPackageVersion version)
        {
            if (this.endpoint.Uri.IsFile)
                return Task.FromResult<Stream>(File.OpenRead(this.ListPackageFiles(id).First(f => f.version.Version.CompareTo(version) == 0).path));

            return this.GetStreamAsync($"download/{Uri.EscapeDataString(id.Group)}/{Uri.EscapeDataString(id.Name)}/{Uri.EscapeDataString(version.ToString())}");
        }

        private Task<Stream> GetStreamAsync(string relativeUrl)
        {
            return this.transport.GetStreamAsync(new Uri(this.endpoint.Uri.AbsoluteUri.TrimEnd('/') + "/" + relativeUrl), this.endpoint.UseDefaultCredentials);
        }

        private IEnumerable<(string path, RemoteUniversalPackageVersion version)> ListPackageFiles(UniversalPackageId id)
        {
            foreach (var path in Directory.EnumerateFiles(this.endpoint.Uri.LocalPath, "*.upack"))
            {
                using (var package = new UniversalPackage(File.OpenRead(path)))
                {
                    if (string.Equals(package.Group, id.Group, StringComparison.OrdinalIgnoreCase) && string.Equals(package.Name, id.Name, StringComparison.OrdinalIgnoreCase))
                        yield return (path, new RemoteUniversalPackageVersion(package.Group, package.Name, package.Version));
                }
            }
        }
    }
}
