/*
 * Declares the option types for the CommandLine parser. Each class is bound to one verb name, and
 * the parser fills an instance of the matching class from the flags given after that verb.
 * Optional string options that are not supplied stay null, so the code that handles them must
 * treat null as "use the default".
 */
using System;
using CommandLine;
using CommandLine.Text;


/// <summary>
/// Verbs use the CommandLine parser.
/// </summary>
namespace dfpm
{
    #region Information
    /// <summary>
    /// The workspace file is optional here. The install and uninstall verbs reuse the same -w flag
    /// for it.
    /// </summary>
    [Verb("info", HelpText = "Show Info on current folder.")]
    class InfoOptions
    {
        [Option('w', "workspace", Required = false,
            HelpText = "Workspace file.")]
        public string WorkspaceFile { get; set; }
    }
    #endregion

    #region Repository
    [Verb("repo", HelpText = "Show Info on repository.")]
    class RepoOptions
    {
        [Option('s', "repository", Required = false, 
            HelpText = "Select Repository")]
        public string RepositoryUrl { get; set; }

        /// <summary>
        /// In this verb -r means remove, and selecting a repository uses -s. The packages, package
        /// and install verbs use -r for the repository URL instead.
        /// </summary>
        [Option('r', "remove", Required = false,
            HelpText = "Remove Repository from List")]
        public string RemoveRepositoryUrl { get; set; }

        [Option('a', "add", Required = false,
            HelpText = "Add Repository to repository list")]
        public string NewRepositoryUrl { get; set; }
    }

    [Verb("packages", HelpText = "Show Packages in repository.")]
    class PackagesOptions
    {
        [Option('r', "repository", Required = false, 
            HelpText = "Repository Url.")]
        public string RepositoryUrl { get; set; }
    }

    [Verb("package", HelpText = "Show Package in repository.")]
    class PackageOptions
    {
        /// <summary>
        /// Because this option is required, the parser reports an error when -p is absent.
        /// </summary>
        [Option('p', "packageid", Required = true, 
            HelpText = "Package Id.")]
        public string PackageId { get; set; }

        [Option('r', "repository", Required = false, 
            HelpText = "Repository Url.")]
        public string RepositoryUrl { get; set; }
    }
    #endregion

    #region Install/Uninstall
    [Verb("install", HelpText = "Install Package.")]
    class InstallOptions
    {
        [Option('w', "workspace", Required = false,
            HelpText = "Workspace file.")]
        public string WorkspaceFile { get; set; }

        [Option('p', "package", Required = true,
            HelpText = "Package Id.")]
        public string PackageId { get; set; }

        /// <summary>
        /// This is optional and is left null when it is not given.
        /// </summary>
        [Option('v', "version", Required = false,
            HelpText = "Package Version.")]
        public string PackageVersion { get; set; }

        [Option('r', "repository", Required = false,
            HelpText = "Repository Url.")]
        public string RepositoryUrl { get; set; }
    }

    [Verb("uninstall", HelpText = "Uninstall Package.")]
    class UninstallOptions
    {
        /// <summary>
        /// Uninstall takes only a workspace and a package id, with no version or repository.
        /// </summary>
        [Option('w', "workspace", Required = false,
            HelpText = "Workspace file.")]
        public string WorkspaceFile { get; set; }

        [Option('p', "package", Required = true,
            HelpText = "Package Id.")]
        public string PackageId { get; set; }
    }
    #endregion
}
