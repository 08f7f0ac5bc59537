/*
 * A serializable data contract with string fields for a repository's name, owner and two version
 * values, plus a local-folder flag; it holds no logic.
 */
using System;
using System.Runtime.Serialization;

namespace ModelClasses
{
    [DataContract]
    [Serializable]
    public class RepositoryInfo
    {
        [DataMember]
        public string RepositoryName { get; set; }
        [DataMember]
        public string RepositoryOwner { get; set; }
        [DataMember]
        public string RepositoryVersion { get; set; }
        [DataMember]
        public string MinClientVersion { get; set; }
        [DataMember]
        public bool LocalFolder { get; set; }

    }
}
