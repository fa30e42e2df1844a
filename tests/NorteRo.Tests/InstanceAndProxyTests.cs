/*
 * Tests TordeLinConfig loading and proxy setup. One test writes a config file beside the test
 * program and reads it through TordeLinConfig.Instance, comparing the fields the file leaves out
 * against CreateDefault. The other tests build ProxyConfig from inline XML and check what Apply
 * leaves in WebRequest.DefaultWebProxy. Each Apply call replaces that process-wide proxy, so these
 * asserts read state shared by the whole test process.
 */
using System;
using System.IO;
using System.Net;
using System.Xml.Linq;
using TordeLin.Configuration;
using Xunit;

namespace NorteRo.Tests
{
    public class InstanceAndProxyTests
    {
        [Fact]
        public void InstanceLoadsConfigBesideProgram()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "DesktopHub.config");
            // The XML leaves out IntegrationUrl and RompExtensionsPath, so those must come from
            // the defaults. It also gives one Bypass padded with spaces and one empty Bypass, and
            // the expected list shows the first trimmed and the second dropped.
            File.WriteAllText(path, @"<DesktopHubConfig>
    <PackageSource>https://feed.example/upack/Hub</PackageSource>
    <ShowCIBuilds>true</ShowCIBuilds>
    <PortableMode>true</PortableMode>
    <Culture>de-DE</Culture>
    <Proxy UseSystemDefault=""false"" ProxyAddress=""http://proxy.example:3128""><Bypass> intranet\.example </Bypass><Bypass /></Proxy>
</DesktopHubConfig>");

            var config = TordeLinConfig.Instance;
            var defaults = TordeLinConfig.CreateDefault();
            // The file is deleted before the asserts, so a failing assert still leaves no config
            // file in the program folder for later runs.
            File.Delete(path);

            // The file was written to AppContext.BaseDirectory as DesktopHub.config, and this
            // assert checks that Instance read it from there.
            Assert.Equal(path, config.ConfigFileName);
            Assert.Equal("https://feed.example/upack/Hub", config.PackageSource);
            Assert.True(config.ShowCIBuilds);
            Assert.True(config.PortableMode);
            Assert.Equal("de-DE", config.Culture);
            Assert.Equal(defaults.IntegrationUrl, config.IntegrationUrl);
            Assert.Equal(defaults.RompExtensionsPath, config.RompExtensionsPath);
            Assert.False(config.Proxy.UseSystemDefault);
            Assert.Equal("http://proxy.example:3128", config.Proxy.ProxyAddress);
            Assert.Equal(new[] { @"intranet\.example" }, config.Proxy.BypassList);
        }

        [Fact]
        public void ApplySetsDefaultWebProxy()
        {
            // Enabled='false' is expected to set the default proxy to null rather than keep the
            // system one.
            new TordeLinConfig.ProxyConfig(XElement.Parse("<Proxy Enabled='false' />")).Apply();
            Assert.Null(WebRequest.DefaultWebProxy);

            // BypassLocal='false' is expected to reach WebProxy.BypassProxyOnLocal, and the Bypass
            // entries are expected to reach its BypassList.
            new TordeLinConfig.ProxyConfig(XElement.Parse(@"<Proxy UseSystemDefault='false' ProxyAddress='http://proxy.example:3128' BypassLocal='false'><Bypass>intranet\.example</Bypass></Proxy>")).Apply();
            var proxy = Assert.IsType<WebProxy>(WebRequest.DefaultWebProxy);
            Assert.Equal(new Uri("http://proxy.example:3128"), proxy.Address);
            Assert.Equal(new[] { @"intranet\.example" }, proxy.BypassList);
            Assert.False(proxy.BypassProxyOnLocal);
        }

        [Fact]
        public void ProxyAddressAloneAppliesThatAddress()
        {
            // No UseSystemDefault attribute is given, yet a WebProxy with this address is
            // expected, so an address alone must be enough to make it apply.
            new TordeLinConfig.ProxyConfig(XElement.Parse("<Proxy ProxyAddress='http://proxy.example:3128' />")).Apply();
            Assert.Equal(new Uri("http://proxy.example:3128"), Assert.IsType<WebProxy>(WebRequest.DefaultWebProxy).Address);
        }
    }
}
