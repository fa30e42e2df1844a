// Stand-in for Inedo.UPack, which is not served here.
using System;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Inedo.UPack
{
    public sealed class UniversalPackageVersion : IComparable<UniversalPackageVersion>
    {
        private static readonly Regex semanticVersion = new Regex(@"^(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?$");
        private readonly BigInteger major;
        private readonly BigInteger minor;
        private readonly BigInteger patch;
        private readonly string build;

        private UniversalPackageVersion(BigInteger major, BigInteger minor, BigInteger patch, string prerelease, string build)
        {
            this.major = major;
            this.minor = minor;
            this.patch = patch;
            this.Prerelease = prerelease;
            this.build = build;
        }

        public string Prerelease { get; }

        internal static UniversalPackageVersion Parse(string s)
        {
            var match = semanticVersion.Match(s ?? string.Empty);
            if (!match.Success)
                throw new FormatException("Invalid semantic version: " + s);

            string group(int index) => match.Groups[index].Success ? match.Groups[index].Value : null;

            return new UniversalPackageVersion(BigInteger.Parse(group(1)), BigInteger.Parse(group(2)), BigInteger.Parse(group(3)), group(4), group(5));
        }

        public int CompareTo(UniversalPackageVersion other)
        {
            if (other == null)
                return 1;

            int result = this.major.CompareTo(other.major);
            if (result == 0)
                result = this.minor.CompareTo(other.minor);
            if (result == 0)
                result = this.patch.CompareTo(other.patch);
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
            return $"{this.major}.{this.minor}.{this.patch}"
                + (this.Prerelease != null ? "-" + this.Prerelease : string.Empty)
                + (this.build != null ? "+" + this.build : string.Empty);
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
