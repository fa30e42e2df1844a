// Stand-in for Inedo.UPack, which is not served here.
namespace Inedo.UPack
{
    public sealed class UniversalPackageId
    {
        public UniversalPackageId(string group, string name)
        {
            this.Group = group;
            this.Name = name;
        }

        public string Group { get; }
        public string Name { get; }
    }
}
