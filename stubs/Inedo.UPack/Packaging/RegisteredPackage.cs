// Stand-in for Inedo.UPack, which is not served here.
namespace Inedo.UPack.Packaging
{
    public sealed class RegisteredPackage
    {
        public string FeedUrl { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string InstallationDate { get; set; }
        public string InstallPath { get; set; }
    }
}
