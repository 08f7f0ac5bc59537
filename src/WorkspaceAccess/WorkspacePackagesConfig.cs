/*
 * Root object of packages.json: a format version and the package list, created empty so adds and
 * lookups work before any file is loaded.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DataFlex
{
    public class WorkspacePackagesConfig
    {
        public string Version { get; set; }
        public List<WorkspacePackage> Packages;

        public WorkspacePackagesConfig ()
        {
            this.Packages = new List<WorkspacePackage>();
        }

    } // class WorkspacePackagesConfig

} // namespace DataFlex
