/*
 * Describes one package entry as stored in a workspace's packages.json: its ids, name, version,
 * install status and the repository it came from. The status enum is written as its member name,
 * such as "Installed", rather than a number. The constructor creates SourceRepository, so a new
 * package's Address can be set without a null check.
 */
using Newtonsoft.Json;
using System;

namespace DataFlex
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum WorkspacePackageStatus
    {
        NotInstalled,
        Installed,
        Downloaded
    }

    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class WorkspacePackageHost
    {
        [System.Runtime.Serialization.DataMember]
        public string Address { get; set; }

    } // Class WorkspacePackageHost

    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class WorkspacePackage
    {
        [System.Runtime.Serialization.DataMember]
        public string PackageId { get; set; }
        /// <summary>
        /// The workspace's RemovePackage matches entries by this id.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public Guid PackageVersionId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Name { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Version { get; set; }
        [System.Runtime.Serialization.DataMember]
        public WorkspacePackageStatus Status { get; set; }
        [System.Runtime.Serialization.DataMember]
        public WorkspacePackageHost SourceRepository { get; set; }

        public WorkspacePackage()
        {
            this.SourceRepository = new WorkspacePackageHost();
        }

    } // class WorkspacePackage

} // namespace dataflex
