/*
 * Holds a major.minor pair of 16-bit numbers parsed from text such as "2.5" or "3", ordered by
 * major and then minor. Equals, the nested comparer and the operators all rest on CompareTo, and
 * GetHashCode packs both parts so equal versions hash alike. The equality operators accept nulls,
 * while the ordering operators reject them with NullReferenceException.
 */
using System;
using System.Collections.Generic;

namespace PritaRel.Config
{
    public class VersionNumber : IComparable<VersionNumber>, IEquatable<VersionNumber>
    {
        public ushort MajorVersion { get; private set; }
        public ushort MinorVersion { get; private set; }

        public VersionNumber(ushort x_major, ushort x_minor)
        {
            MajorVersion = x_major;
            MinorVersion = x_minor;
        }

        /// <summary>
        /// Accepts "major" or "major.minor"; invalid text throws from ExtractMajorMinorVersions
        /// before either property is set.
        /// </summary>
        public VersionNumber(string x_version)
        {
            Tuple<ushort, ushort> versions = ExtractMajorMinorVersions(x_version);

            MajorVersion = versions.Item1;
            MinorVersion = versions.Item2;
        }

        /// <summary>
        /// Exposes CompareTo as an IComparer so LINQ ordering can use it, as VersionUpdater does
        /// when sorting its changes.
        /// </summary>
        public class ConfigVersionComparer : IComparer<VersionNumber>
        {
            public int Compare(VersionNumber x, VersionNumber y)
            {
                return x.CompareTo(y);
            }
        }
        public static ConfigVersionComparer Comparer { get; } = new ConfigVersionComparer();

        /// <summary>
        /// Major decides first and minor only breaks a major tie: 2.10 against 2.9 gives 1, and
        /// 1.99 against 2.0 gives -1. The argument must not be null, since its properties are read
        /// directly.
        /// </summary>
        public int CompareTo(VersionNumber x_otherVersion)
        {
            if(MajorVersion == x_otherVersion.MajorVersion && MinorVersion == x_otherVersion.MinorVersion)
            {
                return 0;
            }
            if (MajorVersion > x_otherVersion.MajorVersion || (MajorVersion == x_otherVersion.MajorVersion && MinorVersion > x_otherVersion.MinorVersion))
            {
                return 1;
            }
            return -1;
        }

        public bool Equals(VersionNumber x_otherVersion)
        {
            return x_otherVersion != null && CompareTo(x_otherVersion) == 0;
        }

        public override string ToString()
        {
            return $"{MajorVersion}.{MinorVersion}";
        }

        public override bool Equals(object x_other)
        {
            VersionNumber otherVersion = x_other as VersionNumber;
            return otherVersion != null && CompareTo(otherVersion) == 0;
        }

        public override int GetHashCode()
        {
            // Both ushorts widen to int, with major in the upper 16 bits and minor in the lower.
            // For 1.2 this gives 65536 + 2 = 65538, so distinct versions get distinct hashes.
            return (MajorVersion << 16) + MinorVersion;
        }

        private static Tuple<ushort, ushort> ExtractMajorMinorVersions(string x_version)
        {
            if(string.IsNullOrWhiteSpace(x_version))
            {
                throw new Exception("VersionUpdate version number can't be empty");
            }

            // extraction of the versions
            int dotIndex = x_version.IndexOf('.');
            // With no dot, or a dot in first place, the whole string is the major part, so "7"
            // parses as 7.0 while ".5" fails the integer parse below.
            string majorString = (dotIndex <= 0) ? x_version : x_version.Substring(0, dotIndex);
            // Everything after the first dot is the minor part: "1.2.3" gives "2.3", which fails
            // to parse, and "4." gives an empty string, which leaves minor at 0.
            string minorString = (dotIndex <= 0) ? null : x_version.Substring(dotIndex+1);

            // extraction as numbers
            int minor = 0;
            if (!int.TryParse(majorString, out int major) || (!string.IsNullOrEmpty(minorString) && !int.TryParse(minorString, out minor)))
            {
                throw new Exception("VersionUpdate version number must have integers and a {major}.{minor} or {major} format");
            }
            else if (major < 0 || minor < 0)
            {
                // int.TryParse accepts a leading minus sign, so "-1" parses and is rejected here
                // instead of above.
                throw new Exception("VersionUpdate version number must have positive numbers");
            }
            return new Tuple<ushort, ushort>((ushort)major, (ushort)minor);
        }

        public static bool operator ==(VersionNumber x_left, VersionNumber x_right)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(x_left, x_right))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)x_left == null) || ((object)x_right == null))
            {
                return false;
            }

            return x_left.CompareTo(x_right) == 0;
        }

        public static bool operator !=(VersionNumber x_left, VersionNumber x_right)
        {
            return !(x_left == x_right);
        }

        public static bool operator <(VersionNumber x_left, VersionNumber x_right)
        {
            // The null tests here call the overloaded ==, which handles null through object casts
            // without recursing, so these checks run before CompareTo could dereference a null
            // operand.
            if (x_left == null)
            {
                throw new NullReferenceException("The Version Number 'x_left' in Version operator < is null");
            }
            if (x_right == null)
            {
                throw new NullReferenceException("The Version Number 'x_right' in Version operator < is null");
            }

            return x_left.CompareTo(x_right) < 0;
        }

        public static bool operator >(VersionNumber x_left, VersionNumber x_right)
        {
            if (x_left == null)
            {
                throw new NullReferenceException("The Version Number 'x_left' in Version operator > is null");
            }
            if (x_right == null)
            {
                throw new NullReferenceException("The Version Number 'x_right' in Version operator > is null");
            }

            return x_left.CompareTo(x_right) > 0;
        }

        public static bool operator <=(VersionNumber x_left, VersionNumber x_right)
        {
            if (x_left == null)
            {
                throw new NullReferenceException("The Version Number 'x_left' in Version operator <= is null");
            }
            if (x_right == null)
            {
                throw new NullReferenceException("The Version Number 'x_right' in Version operator <= is null");
            }

            return x_left.CompareTo(x_right) <= 0;
        }

        public static bool operator >=(VersionNumber x_left, VersionNumber x_right)
        {
            if (x_left == null)
            {
                throw new NullReferenceException("The Version Number 'x_left' in Version operator >= is null");
            }
            if (x_right == null)
            {
                throw new NullReferenceException("The Version Number 'x_right' in Version operator >= is null");
            }

            return x_left.CompareTo(x_right) >= 0;
        }
    }
}
