// Stand-in for Inedo.UPack, which is not served here.
using System;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Inedo.UPack
{
    public sealed class UniversalPackageVersion : IComparable<UniversalPackageVersion>
    {
        private static readonly Regex SemanticVersion = new Regex(@"^(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?$");

        private UniversalPackageVersion(BigInteger major, BigInteger minor, BigInteger patch, string prerelease, string build)
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
            this.Prerelease = prerelease;
            this.Build = build;
        }

        public BigInteger Major { get; }
        public BigInteger Minor { get; }
        public BigInteger Patch { get; }
        public string Prerelease { get; }
        public string Build { get; }

        public static UniversalPackageVersion Parse(string s)
        {
            var match = SemanticVersion.Match(s ?? string.Empty);
            if (!match.Success)
                throw new FormatException("Invalid semantic version: " + s);

            string group(int index) => match.Groups[index].Success ? match.Groups[index].Value : null;

            return new UniversalPackageVersion(BigInteger.Parse(group(1)), BigInteger.Parse(group(2)), BigInteger.Parse(group(3)), group(4), group(5));
        }

        public int CompareTo(UniversalPackageVersion other)
        {
            if (other == null)
                return 1;

            int result = this.Major.CompareTo(other.Major);
            if (result == 0)
                result = this.Minor.CompareTo(other.Minor);
            if (result == 0)
                result = this.Patch.CompareTo(other.Patch);
            if (result != 0 || this.Prerelease == other.Prerelease)
                return result;
            if (this.Prerelease == null || other.Prerelease == null)
                return this.Prerelease == null ? 1 : -1;

            var identifiers = this.Prerelease.Split('.');
            var otherIdentifiers = other.Prerelease.Split('.');
            for (int i = 0; i < Math.Min(identifiers.Length, otherIdentifiers.Length); i++)
            {
                result = CompareIdentifiers(identifiers[i], otherIdentifiers[i]);
                if (result != 0)
                    return result;
            }

            return identifiers.Length.CompareTo(otherIdentifiers.Length);
        }

        public override string ToString()
        {
            return $"{this.Major}.{this.Minor}.{this.Patch}"
                + (this.Prerelease != null ? "-" + this.Prerelease : string.Empty)
                + (this.Build != null ? "+" + this.Build : string.Empty);
        }

        private static int CompareIdentifiers(string identifier, string otherIdentifier)
        {
            bool numeric = BigInteger.TryParse(identifier, NumberStyles.None, CultureInfo.InvariantCulture, out var number);
            bool otherNumeric = BigInteger.TryParse(otherIdentifier, NumberStyles.None, CultureInfo.InvariantCulture, out var otherNumber);
            if (numeric && otherNumeric)
                return number.CompareTo(otherNumber);
            if (numeric || otherNumeric)
                return numeric ? -1 : 1;

            return string.CompareOrdinal(identifier, otherIdentifier);
        }
    }
}
