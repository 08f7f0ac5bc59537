/*
 * Holds a package version with its package details, version bounds and four-part number, deriving
 * stability, dotted text and a readable range from them. It has no serialization attributes or
 * constructor, so package starts null and the numbers start at zero.
 */
using System;

namespace ModelClasses
{
    public class packageVersionInfo
    {

        public Guid Id { get; set; }
        public packageInfo package { get; set; }
        public string DataflexVersion { get; set; }
        public string DataflexVersionMin { get; set; }
        public string DataflexVersionMax { get; set; }


        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }
        public int VersionBuild { get; set; }
        public int VersionRevision { get; set; }
        public bool VersionIsReleaseCandidate { get; set; }
        public bool VersionIsBeta { get; set; }
        public bool VersionIsAlpha { get; set; }

        /// <summary>
        /// False as soon as any of the alpha, beta or release-candidate flags is set.
        /// </summary>
        public bool VersionIsStable
        {
            get
            {
                if (VersionIsAlpha || VersionIsBeta || VersionIsReleaseCandidate)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        public string VersionText
        {
            get
            {
                return this.VersionMajor + "." + this.VersionMinor + "." + this.VersionBuild + "." + this.VersionRevision;
            }
        }

        /// <summary>
        /// Same order as dfPackageVersion.DFVersionText: exact version, then min and max, min or
        /// higher, up to max; with nothing set it answers "Unknown" instead of "Any".
        /// </summary>
        public string DFVersionText
        {
            get
            {
                if (!String.IsNullOrEmpty(DataflexVersion)) { return DataflexVersion; }
                if (!String.IsNullOrEmpty(DataflexVersionMin))
                {
                    if (!String.IsNullOrEmpty(DataflexVersionMax))
                    {
                        return DataflexVersionMin + " - " + DataflexVersionMax;
                    }
                    else
                    {
                        return DataflexVersionMin + " or higher";
                    }

                }
                if (!String.IsNullOrEmpty(DataflexVersionMax)) { return " up to " + DataflexVersionMax; }


                return "Unknown";


            }

        }

    }
}
