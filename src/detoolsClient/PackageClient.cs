using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using ModelClasses;

namespace AllaRo.dfPackageClient
{
    #region PackageClient

    /// dfPackage on the Client extends dfPackage on the server
    public class dfPackage : ModelClasses.dfPackage
    {
        /// <summary>
        /// Not read or written anywhere in this code; JSON carrying a Status value fills it.
        /// </summary>
        public string Status = null;

        /// <summary>
        /// Package name, marked when the package is a demo.
        /// </summary>
        public string PackageNameForList
        {
            get
            {
                // Listing text for the packages and package commands. A demo package gets a fixed
                // prefix, so Name "Grid" lists as "* DEMO * - Grid".
                if (IsDemo)
                {
                    return "* DEMO * - " + Name;
                }
                else
                {
                    return Name;
                }
            }
        }
    }


    // RepositorySettings - one file encapsulating different repository entries
    // RepositoryEntry - an url plus user credentials
    // RepositoryInfo - info about the repository

    // a repositoryinfo structure
    // repositoryname - package
    // repositoryOwner - owner of repo 
    // repositoryVersion - version
    // minclientversion - minimum client version that could use this repo

    [Serializable]
    public class RepositoryEntry
    {
        /// <summary>
        /// repositoryInfo is created up front so callers can set its name and owner right after
        /// construction without a null check.
        /// </summary>
        public RepositoryEntry() { repositoryInfo = new RepositoryInfo();  }

        // url - as typed in by the user
        public string repositoryUrl { get; set; }

        public RepositoryInfo repositoryInfo { get; set; }

        // user credentials
        public bool autoLogon { get; set; }
        public string userName { get; set; }
        public string password { get; set; }
    }

    [Serializable]
    public class RepositoryInfo
    {
        public string RepositoryName { get; set; }
        public string RepositoryOwner { get; set; }
        public string RepositoryVersion { get; set; }
        public string MinClientVersion { get; set; }

    }

    [Serializable]
    public class RepositorySettings
    {
        /// <summary>
        /// Written together with the separate DefaultRepository user setting. The DefaultRepository
        /// property reads that setting, not this field.
        /// </summary>
        public string defaultRepository;  // one of repository urls

        // what source repositories the user has configured
        public List<RepositoryEntry> repositories;

        public RepositorySettings()
        {
            // Starts empty, so JSON without a repositories field still gives a list that entries
            // can be added to.
            repositories = new List<RepositoryEntry>();
        }
    }

    #endregion // package client


}
