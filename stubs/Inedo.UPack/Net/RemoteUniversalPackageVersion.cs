// Stand-in for Inedo.UPack, which is not served here.
namespace Inedo.UPack.Net
{
    public sealed class RemoteUniversalPackageVersion
    {
        internal RemoteUniversalPackageVersion(string group, string name, UniversalPackageVersion version)
        {
            this.Group = group;
            this.Name = name;
            this.Version = version;
        }

        public string Group { get; }
        public string Name { get; }
        public UniversalPackageVersion Version { get; }
    }
}
