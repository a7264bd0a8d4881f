using System;
using System.Collections.Generic;

namespace UFE_PritaRel
{
    /// <summary>
    /// Representation of a config version number. Contains the Major and Minor version,
    /// it provides several comparison operators.
    /// </summary>
    public class UFE_VersionNumber : IComparable<UFE_VersionNumber>, IEquatable<UFE_VersionNumber>
    {
        /// <summary>
        /// Major version of the configuration. Should only change in case of backward-incompatible
        /// update.
        /// </summary>
        public ushort MajorVersion { get; private set; }

        /// <summary>
        /// Minor version of the configuration. Can change in case of backward-compatible
        /// update.
        /// </summary>
        public ushort MinorVersion { get; private set; }

        /// <summary>
        /// Constructs a version number with its major and minor value.
        /// </summary>
        /// <param name="x_major"></param>
        /// <param name="x_minor"></param>
        public UFE_VersionNumber(ushort x_major, ushort x_minor)
        {
            // Comparison and hashing use only these two fields, so equal numbers are
            // interchangeable as keys.
            MajorVersion = x_major;
            MinorVersion = x_minor;
        }

        /// <summary>
        /// Constructs a version number with version string
        /// </summary>
        /// <param name="x_version"></param>
        public UFE_VersionNumber(string x_version)
        {
            // Throws on empty, non-numeric or negative text; "2" alone is read as 2.0.
            Tuple<ushort, ushort> version = ExtractMajorMinorVersions(x_version);
            MajorVersion = version.Item1;
            MinorVersion = version.Item2;
        }

        /// <summary>
        /// Provides a comparer for config versions, e.g. to sort a list of versions.
        /// </summary>
        public static ConfigVersionComparer Comparer { get; } = new ConfigVersionComparer();

        /// <summary>
        /// Comparer to give a way to sort a list with <see cref="UFE_VersionNumber"/>
        /// </summary>
        public class ConfigVersionComparer : IComparer<UFE_VersionNumber>
        {
            /// <summary>
            /// Throws NullReferenceException when x is null; sorted lists must not hold nulls.
            /// </summary>
            public int Compare(UFE_VersionNumber x, UFE_VersionNumber y)
            {
                return x.CompareTo(y);
            }
        }

        /// <summary>
        /// Orders by major first, then minor, so 1.10 is newer than 1.9 (minor 10 &gt; 9), unlike a
        /// string compare.
        /// </summary>
        public int CompareTo(UFE_VersionNumber x_otherVersion)
        {
            // No null check here: a null argument throws NullReferenceException.
            if(MajorVersion == x_otherVersion.MajorVersion && MinorVersion == x_otherVersion.MinorVersion)
            {
                return 0; // Both versions are equal
            }
            if(MajorVersion > x_otherVersion.MajorVersion ||
                (MajorVersion == x_otherVersion.MajorVersion && MinorVersion > x_otherVersion.MinorVersion))
            {
                return 1; // This version is more recent.
            }
            return -1; // This version is older
        }

        public bool Equals(UFE_VersionNumber x_otherVersion)
        {
            return x_otherVersion != null && CompareTo(x_otherVersion) == 0;
        }

        public override string ToString()
        {
            return string.Format("{0}.{1}", MajorVersion, MinorVersion);
        }

        public override bool Equals(object x_other)
        {
            UFE_VersionNumber otherConfVersion = x_other as UFE_VersionNumber;
            return otherConfVersion != null && CompareTo(otherConfVersion) == 0;
        }

        public override int GetHashCode()
        {
            // Major fills the upper 16 bits and minor the lower ones, so distinct versions get
            // distinct hashes, e.g. 1.4 gives 65540.
            return (MajorVersion << 16) + MinorVersion;
        }

        private static Tuple<ushort, ushort> ExtractMajorMinorVersions(string x_version)
        {
            if (string.IsNullOrWhiteSpace(x_version))
            {
                throw new Exception("VersionUpdate version number can't be empty");
            }
            // Only the first dot splits, so "1.2.3" leaves "2.3" as the minor part and fails to
            // parse. A leading dot (i == 0) makes the whole string the major part.
            int i = x_version.IndexOf('.');
            string major = (i > 0) ? x_version.Substring(0, i) : x_version;
            // A trailing dot like "3." gives an empty minor that is skipped, so the minor stays 0.
            string minor = (i > 0) ? x_version.Substring(i + 1) : null;
            int int_major, int_minor = 0;
            if (!int.TryParse(major, out int_major) || (!string.IsNullOrEmpty(minor) && !int.TryParse(minor, out int_minor)))
            {
                throw new Exception("VersionUpdate version number must have {major}.{minor} format");
            }
            // Values above 65535 pass this check and are truncated by the ushort casts below, e.g.
            // 65536 becomes 0.
            if (int_major < 0 || int_minor < 0)
            {
                throw new Exception("VersionUpdate version number must have positive numbers");
            }
            return new Tuple<ushort, ushort>((ushort)int_major, (ushort)int_minor);
        }


        /// <summary>
        /// The object casts and ReferenceEquals avoid calling this operator again and recursing.
        /// </summary>
        public static bool operator ==(UFE_VersionNumber x_left, UFE_VersionNumber x_right)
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

            // Return true if the fields match:
            return x_left.CompareTo(x_right) == 0;
        }
        public static bool operator !=(UFE_VersionNumber x_left, UFE_VersionNumber x_right)
        {
            return !(x_left == x_right);
        }
        public static bool operator <(UFE_VersionNumber x_left, UFE_VersionNumber x_right)
        {
            // These null tests go through operator ==, which handles nulls without recursion.
            if(x_left == null)
                throw new ArgumentNullException("x_left");
            if(x_right == null)
                throw new ArgumentNullException("x_right");

            return x_left.CompareTo(x_right) < 0;
        }
        public static bool operator >(UFE_VersionNumber x_left, UFE_VersionNumber x_right)
        {
            if (x_left == null)
                throw new ArgumentNullException("x_left");
            if (x_right == null)
                throw new ArgumentNullException("x_right");

            return x_left.CompareTo(x_right) > 0;
        }
        public static bool operator <=(UFE_VersionNumber x_left, UFE_VersionNumber x_right)
        {
            if (x_left == null)
                throw new ArgumentNullException("x_left");
            if (x_right == null)
                throw new ArgumentNullException("x_right");

            return x_left.CompareTo(x_right) <= 0;
        }
        public static bool operator >=(UFE_VersionNumber x_left, UFE_VersionNumber x_right)
        {
            if (x_left == null)
                throw new ArgumentNullException("x_left");
            if (x_right == null)
                throw new ArgumentNullException("x_right");

            return x_left.CompareTo(x_right) >= 0;
        }
    }
}
