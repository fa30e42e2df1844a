// Stand-in for Inedo.UPack, which is not served here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Inedo.UPack.Packaging
{
    public sealed class PackageRegistry : IDisposable
    {
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        private readonly string registryPath;
        private FileStream lockStream;

        private PackageRegistry(string registryPath)
        {
            this.registryPath = registryPath;
        }

        private string InstalledPackagesPath => Path.Combine(this.registryPath, "installedPackages.json");

        public static PackageRegistry GetRegistry(bool openUserRegistry)
        {
            return new PackageRegistry(openUserRegistry
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".upack")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "upack"));
        }

        public async Task LockAsync()
        {
            Directory.CreateDirectory(this.registryPath);
            while (true)
            {
                try
                {
                    this.lockStream = new FileStream(Path.Combine(this.registryPath, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return;
                }
                catch (IOException)
                {
                    await Task.Delay(500);
                }
            }
        }

        public Task UnlockAsync()
        {
            this.Dispose();
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<RegisteredPackage>> GetInstalledPackagesAsync()
        {
            IReadOnlyList<RegisteredPackage> packages = File.Exists(this.InstalledPackagesPath)
                ? JsonConvert.DeserializeObject<List<RegisteredPackage>>(File.ReadAllText(this.InstalledPackagesPath), jsonSettings)
                : new List<RegisteredPackage>();
            return Task.FromResult(packages);
        }

        public Task RegisterPackageAsync(RegisteredPackage package)
        {
            return this.UpdateAsync(package, true);
        }

        public Task UnregisterPackageAsync(RegisteredPackage package)
        {
            return this.UpdateAsync(package, false);
        }

        public void Dispose()
        {
            this.lockStream?.Dispose();
            this.lockStream = null;
        }

        private async Task UpdateAsync(RegisteredPackage package, bool register)
        {
            var packages = (await this.GetInstalledPackagesAsync())
                .Where(p => !string.Equals(p.Group, package.Group, StringComparison.OrdinalIgnoreCase) || !string.Equals(p.Name, package.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (register)
                packages.Add(package);

            File.WriteAllText(this.InstalledPackagesPath, JsonConvert.SerializeObject(packages, jsonSettings));
        }
    }
}
