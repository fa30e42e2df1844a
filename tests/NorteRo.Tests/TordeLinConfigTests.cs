/*
 * Tests TordeLinConfig against the file system. Save output is read back both as raw XML and
 * through ProxyConfig. ResolvedPackageSource is checked for relative file, rooted file and HTTP
 * sources. GetFeedClient is driven end to end against a one-package folder feed created beside the
 * test program. Each test that writes files uses its own folder, named with a new GUID, and
 * deletes it at the end.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Inedo.UPack;
using TordeLin.Configuration;
using Xunit;

namespace NorteRo.Tests
{
    public class TordeLinConfigTests
    {
        [Fact]
        public void SaveWritesWhatLoadReads()
        {
            // The GUID folder does not exist yet, so the first Save must create it.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "DesktopHub.config");
            var config = new TordeLinConfig(path) { PackageSource = "https://feed.example/upack/Hub", PortableMode = true, Culture = "de-DE" };

            config.Save();
            var root = XDocument.Load(path).Root;
            Assert.Equal("DesktopHubConfig", root.Name.LocalName);
            Assert.Equal("https://feed.example/upack/Hub", (string)root.Element("PackageSource"));
            Assert.True((bool)root.Element("PortableMode"));
            Assert.Equal("de-DE", (string)root.Element("Culture"));
            // With the proxy still at its defaults, Save is expected to write no Proxy element at
            // all.
            Assert.Null(root.Element("Proxy"));

            config.Proxy.UseSystemDefault = false;
            config.Proxy.ProxyAddress = "http://proxy.example:3128";
            config.Save();
            var proxy = XDocument.Load(path).Root.Element("Proxy");
            // Assert.Equal on sequences also compares order, so only the two changed settings may
            // be written, with UseSystemDefault first.
            Assert.Equal(new[] { "UseSystemDefault", "ProxyAddress" }, proxy.Attributes().Select(a => a.Name.LocalName));
            var loaded = new TordeLinConfig.ProxyConfig(proxy);
            Assert.False(loaded.UseSystemDefault);
            Assert.Equal("http://proxy.example:3128", loaded.ProxyAddress);

            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void ResolvedPackageSourceAnchorsRelativeFileSourceAtProgramFolder()
        {
            var relative = new TordeLinConfig("DesktopHub.config") { PackageSource = "file://feed" };
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "feed"), new Uri(relative.ResolvedPackageSource).LocalPath);

            // Rooted file URLs and HTTP URLs are expected back unchanged, as the same strings.
            Assert.Equal("file:///srv/feed", new TordeLinConfig("DesktopHub.config") { PackageSource = "file:///srv/feed" }.ResolvedPackageSource);
            Assert.Equal("https://feed.example/upack/Hub", new TordeLinConfig("DesktopHub.config") { PackageSource = "https://feed.example/upack/Hub" }.ResolvedPackageSource);
        }

        [Fact]
        public async Task GetFeedClientListsRelativeFolderFeed()
        {
            var folder = "feed-" + Guid.NewGuid().ToString("N");
            var feedPath = Path.Combine(AppContext.BaseDirectory, folder);
            Directory.CreateDirectory(feedPath);
            // The package holds only upack.json, which is all the folder feed reads to learn
            // group, name and version.
            using (var zip = ZipFile.Open(Path.Combine(feedPath, "DesktopHub.upack"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("upack.json").Open()))
            {
                writer.Write("{\"group\":\"ObreDex\",\"name\":\"DesktopHub\",\"version\":\"1.2.0-rc.1\"}");
            }

            var client = new TordeLinConfig("DesktopHub.config") { PackageSource = "file://" + folder }.GetFeedClient();
            var versions = await client.ListPackageVersionsAsync(new UniversalPackageId("ObreDex", "DesktopHub"));

            // Single checks that exactly one package matched the group and name. The string check
            // shows that the prerelease part 1.2.0-rc.1 survives both parsing and ToString.
            Assert.Equal("1.2.0-rc.1", Assert.Single(versions).Version.ToString());
            Directory.Delete(feedPath, true);
        }
    }
}
