/*
 * Defines serializable records for a package and for one dependency of a package version. The
 * package record keeps descriptive text, publication and target flags, and the parts of its latest
 * version, which it joins into dotted text only when a latest-version id is set. The dependency
 * record holds a minimum and a maximum four-part version and turns them into a readable range,
 * treating an all-zero bound as absent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ModelClasses
{
    [DataContract]
    [Serializable]
    public class dfPackage
    {
        /// <summary>
        /// Only the descriptive text fields start as empty strings; LocalFilePath, PackageId, Owner
        /// and Authors stay null until assigned, and the flags, date and numbers take their type
        /// defaults.
        /// </summary>
        public dfPackage()
        {
            Name = "";
            Description = "";
            Author = "";
            LicenseUrl = "";
            ProjectUrl = "";
            IconUrl = "";
            Tags = "";

        }
        [DataMember]
        public string LocalFilePath { get; set; }
        [DataMember]
        public string PackageId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Author { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string LicenseUrl { get; set; }
        [DataMember]
        public string ProjectUrl { get; set; }
        [DataMember]
        public string IconUrl { get; set; }
        [DataMember]
        public string Tags { get; set; }
        [DataMember]
        public bool Published { get; set; }
        [DataMember]
        public string Owner { get; set; }
        [DataMember]
        public DateTime Created { get; set; }
        [DataMember]
        public List<string> Authors { get; set; }
        [DataMember]
        public bool RequiresAuth { get; set; }
        [DataMember]
        public bool IsDemo { get; set; }
        [DataMember]
        public bool ForDesktopApps { get; set; }
        [DataMember]
        public bool ForWebApps { get; set; }
        /// <summary>
        /// Acts as the switch for Latest_VersionText: while it is Guid.Empty the numeric Latest_
        /// parts are not shown.
        /// </summary>
        [DataMember]
        public Guid LatestVersionId { get; set; }

        [DataMember]
        public int Latest_Major { get; set; }
        [DataMember]
        public int Latest_Minor { get; set; }
        [DataMember]
        public int Latest_Revision { get; set; }
        [DataMember]
        public int Latest_Build { get; set; }
        [DataMember]
        public string Latest_VersionText
        {
            get
            {
                if (LatestVersionId != Guid.Empty)
                {
                    return Latest_Major + "." + Latest_Minor + "." + Latest_Build + "." + Latest_Revision;
                }
                else
                {
                    return "";
                }
            }
        }


    }

    [DataContract]
    [Serializable]
    public class dfPackageVersionDependency
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string PackageId { get; set; }

        /// <summary>
        /// A bound whose four parts add up to zero counts as not given.
        /// </summary>
        [DataMember]
        public int Min_Major { get; set; }
        [DataMember]
        public int Min_Minor { get; set; }
        [DataMember]
        public int Min_Build { get; set; }
        [DataMember]
        public int Min_Revision { get; set; }

        [DataMember]
        public int Max_Major { get; set; }
        [DataMember]
        public int Max_Minor { get; set; }
        [DataMember]
        public int Max_Build { get; set; }
        [DataMember]
        public int Max_Revision { get; set; }


        public string VersionInfo
        {
            get
            {
                if ((Min_Major + Min_Minor + Min_Build + Min_Revision) > 0)
                {
                    if ((Max_Major + Max_Minor + Max_Build + Max_Revision) > 0)
                    {
                        return String.Format("{0}.{1}.{2}.{3} to {4}.{5}.{6}.{7}", this.Min_Major, this.Min_Minor, this.Min_Build, this.Min_Revision, this.Max_Major, this.Max_Minor, this.Max_Build, this.Max_Revision);
                    }
                    else
                    {
                        return String.Format("Minimum {0}.{1}.{2}.{3}", this.Min_Major, this.Min_Minor, this.Min_Build, this.Min_Revision);
                    }


                }
                else if ((Max_Major + Max_Minor + Max_Build + Max_Revision) > 0)
                {
                    return String.Format("up to {0}.{1}.{2}.{3}", this.Max_Major, this.Max_Minor, this.Max_Build, this.Max_Revision);

                }
                else
                {
                    return "Any";
                }


            }
        }
        
    }
}
