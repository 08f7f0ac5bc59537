/*
 * Fetches repository data over HTTP. Each public method builds a route under repositoryAddress,
 * escaping ids, and then either deserializes the JSON body through GetObject or saves the payload
 * bytes to a file. Failures come back as null or false rather than as exceptions. Every call
 * except ConnectRepository needs repositoryAddress set, ending in "/"; ConnectRepository takes its
 * base url as an argument instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace AllaRo.dfPackageClient
{
    /// <summary>
    /// Client of a web repository: routes relative to repositoryAddress (ending in /),
    /// JSON bodies of the ModelClasses types.
    /// </summary>
    public class WebService
    {
        public string repositoryAddress;

        /// <summary>
        /// A single HttpClient is shared by every instance and every call, so connections are
        /// reused between requests.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        // the object at url, or null on a 404 or a failed call
        private static async Task<T> GetObject<T>(string url) where T : class
        {
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // Any non-success status gives null, the same result as a network or JSON
                        // error.
                        return null;
                    }
                    return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        } // GetObject

        public async Task<ModelClasses.RepositoryInfo> ConnectRepository(string url)
        {
            return await GetObject<ModelClasses.RepositoryInfo>(url + "api/repository");
        } // ConnectRepository

        public async Task<List<dfPackage>> GetAllPackages()
        {
            return await GetObject<List<dfPackage>>(repositoryAddress + "api/packages");
        } // GetAllPackages

        public async Task<dfPackage> GetPackage(string id)
        {
            // Uri.EscapeDataString keeps an id as one path segment, so "My Lib" is sent as
            // "My%20Lib".
            return await GetObject<dfPackage>(repositoryAddress + "api/packages/" + Uri.EscapeDataString(id));
        } // GetPackage

        public async Task<List<ModelClasses.dfPackageVersion>> GetPackageVersions(string id)
        {
            return await GetObject<List<ModelClasses.dfPackageVersion>>(repositoryAddress + "api/packages/" + Uri.EscapeDataString(id) + "/versions");
        } // GetPackageVersions

        public async Task<bool> GetPackagePayload(string versionId, string filePath)
        {
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(repositoryAddress + "api/versions/" + Uri.EscapeDataString(versionId) + "/payload"))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return false;
                    }
                    // The whole body is buffered in memory and then written over any existing
                    // file. An exception while writing, such as a missing folder, also gives
                    // false.
                    File.WriteAllBytes(filePath, await response.Content.ReadAsByteArrayAsync());
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        } // GetPackagePayload

    } // Class WebService

}
