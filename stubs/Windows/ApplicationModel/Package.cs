// Stands in for the WinRT Windows.ApplicationModel package types (Windows' app-package registry is the host), built from a package full name.
namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal Package(string fullName)
        {
            Id = new PackageId(fullName);
        }

        public PackageId Id { get; }
    }

    public sealed class PackageId
    {
        // <Name>_<Version>_<Architecture>_<ResourceId>_<PublisherId>
        internal PackageId(string fullName)
        {
            var parts = fullName.Split('_');
            var version = parts[1].Split('.');
            Name = parts[0];
            FamilyName = Name + "_" + parts[parts.Length - 1];
            Version = new PackageVersion { Major = ushort.Parse(version[0]), Minor = ushort.Parse(version[1]), Build = ushort.Parse(version[2]), Revision = ushort.Parse(version[3]) };
        }

        public string Name { get; }
        public string FamilyName { get; }
        public PackageVersion Version { get; }
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }
}
