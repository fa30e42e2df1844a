/*
 * Holds the hub's settings, loaded once per process from an XML file whose root must be
 * DesktopHubConfig, and can write them back in the same shape. The lazy Instance tries a config
 * file beside the executable, then the shared one under the common application data folder, then
 * built-in defaults; any exception while loading also falls back to defaults. The nested
 * ProxyConfig reads and writes the Proxy element, leaving out anything equal to its default. Its
 * Apply method sets the process-wide default web proxy, so it affects requests made after it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using Inedo.UPack.Net;

namespace TordeLin.Configuration
{
    public sealed class TordeLinConfig
    {
        /// <summary>
        /// Lazy defers reading files until Instance is first used and hands every later caller the
        /// same object.
        /// </summary>
        private static readonly Lazy<TordeLinConfig> instance = new Lazy<TordeLinConfig>(Load);

        public TordeLinConfig(string configFileName) : this(configFileName, new ProxyConfig())
        {
        }

        public TordeLinConfig(string configFileName, ProxyConfig proxyConfig)
        {
            ConfigFileName = configFileName;
            this.Proxy = proxyConfig;
        }

        public static TordeLinConfig Instance => instance.Value;

        public string ConfigFileName { get; }
        public string PackageSource { get; set; }
        public string IntegrationUrl { get; set; }
        public bool PortableMode { get; set; }
        public bool ShowCIBuilds { get; set; }

        /// <summary>
        /// If PackageSource is a file:// URI with a relative path, this property resolves that
        /// relation to the base package directory.
        /// </summary>
        public string ResolvedPackageSource
        {
            get
            {
                if (string.IsNullOrWhiteSpace(this.PackageSource)
                    || !this.PackageSource.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    return this.PackageSource;
                }

                var unescapedPackagePath = Uri.UnescapeDataString(this.PackageSource.Substring("file://".Length));
                if (!Path.IsPathRooted(unescapedPackagePath))
                {
                    return "file://" + Uri.EscapeUriString(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, unescapedPackagePath).Replace('\\', '/'));
                }

                return this.PackageSource;
            }
        }

        public string RompExtensionsPath { get; set; }
        public string Culture { get; set; }
        public ProxyConfig Proxy { get; }

        public static TordeLinConfig CreateDefault()
        {
            // The shared path is used as the save location, so a default instance saved later
            // writes to the common application data file.
            return new TordeLinConfig(GetDefaultConfigPath(), new ProxyConfig())
            {
                PackageSource = "https://packages.examplevendor.example/upack/Products",
                RompExtensionsPath = AppDomain.CurrentDomain.BaseDirectory,
                IntegrationUrl = "https://my.examplevendor.example/services/v1"
            };
        }

        public UniversalFeedClient GetFeedClient()
        {
            return new UniversalFeedClient(
                new UniversalFeedEndpoint(this.ResolvedPackageSource, true),
                new DefaultApiTransport
                {
                    UserAgent = string.Format("TordeLin/{0}", typeof(TordeLinConfig).Assembly.GetName().Version)
                }
            );
        }

        public void Save()
        {
            this.Save(this.ConfigFileName);
        }

        private void Save(string fileName)
        {
            // Null values become an empty sequence, which XElement ignores, so unset strings
            // produce no element; PortableMode is a bool and is always written.
            static object element(string name, object value) => value != null ? new XElement(name, value) : Enumerable.Empty<object>();

            var doc = new XDocument(
                new XElement("DesktopHubConfig",
                    element("PackageSource", this.PackageSource),
                    element("RompExtensionsPath", this.RompExtensionsPath),
                    element("IntegrationUrl", this.IntegrationUrl),
                    element("PortableMode", this.PortableMode),
                    element("Culture", this.Culture),
                    this.Proxy.IsDefault ? Enumerable.Empty<object>() : this.Proxy.ToXElement()
                )
            );

            // Creates the target folder first, because XDocument.Save does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            doc.Save(fileName);
        }

        private static TordeLinConfig Load()
        {
            try
            {
                // Each Load returns null for a missing file or a wrong root, so the chain falls
                // through to the next source.
                return Load(GetLocalConfigFilePath())
                    ?? Load(GetDefaultConfigPath())
                    ?? CreateDefault();
            }
            catch
            {
                return CreateDefault();
            }
        }

        private static TordeLinConfig Load(string fileName)
        {
            if (File.Exists(fileName))
            {
                // Missing PackageSource, RompExtensionsPath or IntegrationUrl elements fall back
                // to the built-in defaults, not to null.
                var defaultConfig = CreateDefault();

                var root = XDocument.Load(fileName).Root;
                if (root.Name.LocalName == "DesktopHubConfig")
                {
                    var proxyNode = root.Element("Proxy");
                    return new TordeLinConfig(fileName, proxyNode != null ? new ProxyConfig(proxyNode) : new ProxyConfig())
                    {
                        PackageSource = (string)root.Element("PackageSource") ?? defaultConfig.PackageSource,
                        RompExtensionsPath = (string)root.Element("RompExtensionsPath") ?? defaultConfig.RompExtensionsPath,
                        IntegrationUrl = (string)root.Element("IntegrationUrl") ?? defaultConfig.IntegrationUrl,
                        PortableMode = (bool?)root.Element("PortableMode") == true,
                        ShowCIBuilds = (bool?)root.Element("ShowCIBuilds") == true,
                        Culture = (string)root.Element("Culture")
                    };
                }
            }

            // Also reached when the file exists but its root element is not DesktopHubConfig.
            return null;
        }

        private static string GetDefaultConfigPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "SharedConfig", "DesktopHub.config");
        }

        private static string GetLocalConfigFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopHub.config");
        }

        public sealed class ProxyConfig
        {
            public IList<string> BypassList { get; }  = new List<string>();

            /// <summary>
            /// These defaults match the values IsDefault checks, so a new instance is omitted when
            /// saving.
            /// </summary>
            public ProxyConfig()
            {
                this.Enabled = true;
                this.UseSystemDefault = true;
                this.BypassLocal = true;
            }

            public ProxyConfig(XElement proxyElement)
            {
                // Missing attributes keep the same defaults as the parameterless constructor.
                this.Enabled = (bool?)proxyElement.Attribute("Enabled") ?? true;
                this.UseDefaultCredentials = (bool?)proxyElement.Attribute("UseDefaultCredentials") == true;
                this.BypassLocal = (bool?)proxyElement.Attribute("BypassLocal") ?? true;
                this.ProxyAddress = (string)proxyElement.Attribute("ProxyAddress");
                if (string.IsNullOrWhiteSpace(this.ProxyAddress))
                {
                    // Blank addresses are stored as null so they compare equal to the default in
                    // ToXElement.
                    this.ProxyAddress = null;
                }

                // When not stated, the system proxy is used only if enabled and no address is
                // given; for example, Enabled with ProxyAddress set yields false.
                this.UseSystemDefault = (bool?)proxyElement.Attribute("UseSystemDefault") ?? (string.IsNullOrEmpty(this.ProxyAddress) && this.Enabled);

                foreach (var bypass in proxyElement.Elements("Bypass"))
                {
                    var item = (string)bypass;
                    // Blank Bypass entries are skipped and the rest are trimmed.
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        this.BypassList.Add(item.Trim());
                    }
                }
            }

            public bool Enabled { get; set; }
            public bool UseSystemDefault { get; set; }
            public bool UseDefaultCredentials { get; set; }
            public bool BypassLocal { get; set; }
            public string ProxyAddress { get; set; }

            public bool IsDefault => this.Enabled
                && string.IsNullOrEmpty(this.ProxyAddress)
                && this.UseSystemDefault
                && this.BypassList.Count == 0
                && this.BypassLocal
                && !this.UseDefaultCredentials;

            public XElement ToXElement()
            {
                // Returns an empty sequence when there are no entries, which adds nothing to the
                // element.
                object bypassElements()
                {
                    if (this.BypassList.Count == 0) return Enumerable.Empty<object>();
                    return this.BypassList.Select(i => new XElement("Bypass", i));
                }

                // Only values that differ from their defaults are written; for example, Enabled
                // false produces Enabled="false", while true is omitted.
                return new XElement("Proxy",
                    AttributeUnlessDefault("Enabled", this.Enabled, true),
                    AttributeUnlessDefault("UseSystemDefault", this.UseSystemDefault, true),
                    AttributeUnlessDefault("UseDefaultCredentials", this.UseDefaultCredentials, false),
                    AttributeUnlessDefault("BypassLocal", this.BypassLocal, true),
                    AttributeUnlessDefault("ProxyAddress", this.ProxyAddress, null),
                    bypassElements()
                );
            }

            public void Apply()
            {
                // Precedence: disabled means no proxy at all, then the system proxy, then an
                // explicit proxy built from the stored settings.
                if (!this.Enabled)
                {
                    System.Net.WebRequest.DefaultWebProxy = null;
                }
                else if (this.UseSystemDefault)
                {
                    System.Net.WebRequest.DefaultWebProxy = System.Net.WebRequest.GetSystemWebProxy();
                }
                else
                {
                    System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy
                    {
                        Address = !string.IsNullOrWhiteSpace(this.ProxyAddress) ? new Uri(this.ProxyAddress) : null,
                        BypassList = this.BypassList.ToArray(),
                        BypassProxyOnLocal = this.BypassLocal,
                        UseDefaultCredentials = this.UseDefaultCredentials
                    };
                }
            }

            internal static object AttributeUnlessDefault<T>(string name, T value, T defaultValue = default)
            {
                // Returns an attribute when the value differs from the default, otherwise an empty
                // sequence that XElement treats as no content.
                return !EqualityComparer<T>.Default.Equals(value, defaultValue) ? new XAttribute(name, value) : Enumerable.Empty<object>();
            }
        }
    }
}
