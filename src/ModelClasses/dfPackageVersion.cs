/*
 * Describes one version of a package as a serializable record: a four-part number, prerelease
 * flags, a df version range and a dependency list. Most members are derived on read, including
 * stability, display and file-name forms of the number, a readable df range, and folder and zip
 * names built from the owning package's id. The constructor fills Package and Dependencies so
 * those reads start from non-null objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ModelClasses
{
    [DataContract]
    [Serializable]
    public class dfPackageVersion
    {
        public dfPackageVersion()
        {
            Id = Guid.Empty;
            Package = new dfPackage();
            dfVersion = "";
            dfVersionMax = "";
            dfVersionMin = "";
            Dependencies = new List<dfPackageVersionDependency>();
        }

        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public dfPackage Package { get; set; }

        
        [DataMember]
        public bool Published { get; set; }
        [DataMember]
        public int Major { get; set; }
        [DataMember]
        public int Minor { get; set; }
        [DataMember]
        public int Build { get; set; }
        [DataMember]
        public int Revision { get; set; }
        [DataMember]
        public bool isRC { get; set; }
        [DataMember]
        public bool isAlpha { get; set; }
        [DataMember]
        public bool isBeta { get; set; }
        /// <summary>
        /// True only when none of isAlpha, isBeta or isRC is set; with no setter it always follows
        /// those flags.
        /// </summary>
        [DataMember]
        public bool isStable
        {
            get
            {
                if (isAlpha || isBeta || isRC)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
        [DataMember]
        public string dfVersion { get; set; }
        [DataMember]
        public string dfVersionMin { get; set; }
        [DataMember]
        public string dfVersionMax { get; set; }

        [DataMember]
        public string VersionText
        {
            get
            {
                return Major + "." + Minor + "." + Build + "." + Revision;
            }
        }

        /// <summary>
        /// Same order as VersionText joined with underscores, e.g. 1_2_3_4; packageFileName builds
        /// the zip name from it.
        /// </summary>
        [DataMember]
        public string VersionTextFileName
        {
            get
            {
                return Major + "_" + Minor + "_" + Build + "_" + Revision;
            }
        }

        /// <summary>
        /// An exact dfVersion wins; otherwise min and max give "min - max", min alone gives "min or
        /// higher", max alone gives " up to max" with a leading space, and nothing gives "Any".
        /// </summary>
        [DataMember]
        public string DFVersionText
        {
            get
            {
                if (!String.IsNullOrEmpty(dfVersion)) { return dfVersion; }
                if (!String.IsNullOrEmpty(dfVersionMin))
                {
                    if (!String.IsNullOrEmpty(dfVersionMax))
                    {
                        return dfVersionMin + " - " + dfVersionMax;
                    }
                    else
                    {
                        return dfVersionMin + " or higher";
                    }

                }
                if (!String.IsNullOrEmpty(dfVersionMax)) { return " up to " + dfVersionMax; }

                return "Any";


            }

        }

        /// <summary>
        /// A public field rather than a property, still marked for serialization; the constructor
        /// starts it empty.
        /// </summary>
        [DataMember]
        public List<dfPackageVersionDependency> Dependencies;

        [DataMember]
        public string LocalFilePath { get; set; }

        /// <summary>
        /// Empty when there is no package or id; otherwise trims the id and deletes each character
        /// the platform forbids in file names, so on Windows "My:Pkg " becomes "MyPkg".
        /// </summary>
        [DataMember]
        public string packageFolderName
        {
            get
            {
                if (Package == null || Package.PackageId == null)
                {
                    return "";
                }
                string tempName = Package.PackageId.Trim();
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                {
                    tempName = tempName.Replace(c.ToString(), "");
                }
                return tempName;
            }

        }
        /// <summary>
        /// Cleans the id like packageFolderName, then appends the underscore version and .zip, e.g.
        /// "MyPkg_1_2_3_4.zip"; a missing package gives "" with no suffix.
        /// </summary>
        [DataMember]
        public string packageFileName
        {
            get
            {
                if (Package == null || Package.PackageId == null)
                {
                    return "";
                }
                string tempName = Package.PackageId.Trim();
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                {
                    tempName = tempName.Replace(c.ToString(), "");
                }

                tempName = tempName + "_" + VersionTextFileName + ".zip";

                return tempName;
               
            }
        
        }
    }
}
