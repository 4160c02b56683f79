/*
 * Builds WFS or discovery-search URLs from LogInWindowViewModel.BaseURL and the stream token,
 * sends them on one shared HttpClient and returns the first GeoJSON feature of the reply. Both
 * lookup methods go through GetFirstFeature, which returns null for a failed status, an empty
 * feature list or any exception. Callers therefore test for null instead of catching.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace MelroNor
{
    // Looks up one image feature by its id on the streaming WFS (online and enhanced imagery)
    // or the discovery search (archive imagery). Returns the GeoJSON feature, or null when none is found.
    public class WFSGetFeature
    {
        private static readonly HttpClient client = new HttpClient();

        public async Task<dynamic> GetFeatureByFeatureId(string id)
        {
            // Single quotes are doubled for the CQL string literal: ab'c becomes
            // featureId='ab''c'.
            string cqlFilter = String.Format("featureId='{0}'", id.Replace("'", "''"));
            return await GetFirstFeature(WfsCall("Dorlavan:FinishedFeature", cqlFilter));
        }

        public async Task<dynamic> GetFeatureByCatId(string id, bool streaming, bool enhanced)
        {
            if (!streaming)
            {
                // Archive imagery goes to the discovery search with the id passed as it is. The
                // enhanced flag plays no part on this path.
                string apiCall = String.Format("{0}/discovery/v1/search?&collections=imagery&ids={1}&dorlavan_api_key={2}", LogInWindowViewModel.BaseURL, id, LogInWindowViewModel.ApiStreamToken);
                return await GetFirstFeature(apiCall);
            }

            string cqlFilter = String.Format("legacyIdentifier='{0}'", id.Replace("'", "''"));
            // Streaming imagery is matched on legacyIdentifier in either the enhanced or the
            // finished feature type.
            return await GetFirstFeature(WfsCall(enhanced ? "Dorlavan:EnhancedImageryFeature" : "Dorlavan:FinishedFeature", cqlFilter));
        }

        private static string WfsCall(string typeName, string cqlFilter)
        {
            return String.Format("{0}/streaming/v1/ogc/wfs?service=WFS&request=GetFeature&version=2.0.0&typename={1}&outputFormat=application/json&dorlavan_api_key={2}&cql_filter={3}", LogInWindowViewModel.BaseURL, typeName, LogInWindowViewModel.ApiStreamToken, cqlFilter);
        }

        private static async Task<JObject> GetFirstFeature(string apiCall)
        {
            try
            {
                HttpResponseMessage response = await client.GetAsync(apiCall);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                JObject collection = JObject.Parse(await response.Content.ReadAsStringAsync());
                // Only the first feature is returned. A missing or empty "features" array gives
                // null.
                return (collection["features"] as JArray)?.First as JObject;
            }
            catch (Exception ex)
            {
                // The error is only written to the console, so the caller gets null just as it
                // would for an id that isn't found.
                Console.WriteLine($"Error calling API: {ex.Message}");
                return null;
            }
        }
    }
}
