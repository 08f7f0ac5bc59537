// Stand-in for the dfPackage web repository server, which can't be had here: a small working
// repository over HttpListener, serving a folder of package zips on 127.0.0.1 only.
//   mono RepositoryServer.exe <folder of package zips> <http://127.0.0.1:PORT/> [name] [owner]
// Routes, relative to the address: api/repository, api/packages, api/packages/{id},
// api/packages/{id}/versions, api/versions/{versionId}/payload; JSON of the ModelClasses types.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using DataFlex;
using ModelClasses;
using Newtonsoft.Json;

namespace RepositoryServer
{
    class Program
    {
        static string packageFolder;
        static RepositoryInfo repositoryInfo;

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: RepositoryServer <folder of package zips> <http://127.0.0.1:PORT/> [name] [owner]");
                return;
            }
            packageFolder = args[0];
            repositoryInfo = new RepositoryInfo();
            repositoryInfo.RepositoryName = args.Length > 2 ? args[2] : "Local Repository";
            repositoryInfo.RepositoryOwner = args.Length > 3 ? args[3] : Environment.UserName;
            repositoryInfo.RepositoryVersion = "1.0";

            Uri address = new Uri(args[1]);
            string prefix = "http://127.0.0.1:" + address.Port + address.AbsolutePath.TrimEnd('/') + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Serving {0} at {1}", packageFolder, prefix);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    string route = context.Request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length);
                    Serve(context.Response, route.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: {0}", ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        } // Main

        static void Serve(HttpListenerResponse response, string[] route)
        {
            Dictionary<dfPackageVersion, string> versions = ReadVersions();
            object answer = null;
            if (route.Length == 2 && route[0] == "api" && route[1] == "repository")
            {
                answer = repositoryInfo;
            }
            else if (route.Length >= 2 && route[0] == "api" && route[1] == "packages")
            {
                List<dfPackage> packages = versions.Keys.Select(v => v.Package).GroupBy(p => p.PackageId.ToUpper()).Select(g => g.First()).ToList();
                if (route.Length == 2)
                {
                    answer = packages;
                }
                else if (route.Length == 3)
                {
                    answer = packages.FirstOrDefault(p => p.PackageId.ToUpper() == route[2].ToUpper());
                }
                else if (route.Length == 4 && route[3] == "versions")
                {
                    List<dfPackageVersion> packageVersions = versions.Keys.Where(v => v.Package.PackageId.ToUpper() == route[2].ToUpper()).ToList();
                    answer = packageVersions.Count > 0 ? packageVersions : null;
                }
            }
            else if (route.Length == 4 && route[0] == "api" && route[1] == "versions" && route[3] == "payload")
            {
                string zipPath = versions.Where(v => v.Key.Id.ToString() == route[2].ToLower()).Select(v => v.Value).FirstOrDefault();
                if (zipPath != null)
                {
                    byte[] payload = File.ReadAllBytes(zipPath);
                    response.ContentType = "application/zip";
                    response.OutputStream.Write(payload, 0, payload.Length);
                    return;
                }
            }

            if (answer == null)
            {
                response.StatusCode = 404;
                return;
            }
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            response.ContentType = "application/json";
            response.OutputStream.Write(json, 0, json.Length);
        } // Serve

        // every package zip of the folder, as the version its package.json describes
        static Dictionary<dfPackageVersion, string> ReadVersions()
        {
            Dictionary<dfPackageVersion, string> versions = new Dictionary<dfPackageVersion, string>();
            foreach (string zipPath in Directory.GetFiles(packageFolder, "*.zip"))
            {
                try
                {
                    dfPackageInfo info;
                    using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                    {
                        using (StreamReader reader = new StreamReader(zip.GetEntry("package.json").Open()))
                        {
                            info = JsonConvert.DeserializeObject<dfPackageInfo>(reader.ReadToEnd());
                        }
                    }
                    int[] numbers = (info.Version + ".0.0.0").Split('.').Take(4).Select(n => Convert.ToInt32(n)).ToArray();
                    dfPackageVersion version = new dfPackageVersion();
                    version.Id = info.Id;
                    version.Major = numbers[0];
                    version.Minor = numbers[1];
                    version.Build = numbers[2];
                    version.Revision = numbers[3];
                    version.Published = true;
                    version.dfVersion = info.DFVersion;
                    version.dfVersionMin = info.DFVersionMin;
                    version.dfVersionMax = info.DFVersionMax;
                    version.Package = new dfPackage();
                    version.Package.PackageId = info.PackageId;
                    version.Package.Name = info.Name;
                    version.Package.Author = info.Author;
                    version.Package.Description = info.Description;
                    version.Package.IconUrl = info.IconUrl;
                    version.Package.LicenseUrl = info.LicenseUrl;
                    version.Package.ProjectUrl = info.ProjectUrl;
                    version.Package.Tags = info.Tags;
                    version.Package.ForDesktopApps = info.ForDesktopApps;
                    version.Package.ForWebApps = info.ForWebApps;
                    version.Package.Published = true;
                    versions.Add(version, zipPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Not a package: {0}", zipPath);
                }
            }
            return versions;
        } // ReadVersions

    } // Class Program

}
