/*
 * Asks the CM layer's WFS service for the features at a clicked point and shows their properties
 * in a message box, or a notice when there are none. The request URL is built from
 * PCMIdentify.pcmBaseURL, the layer name and the login's stream token. A network, status or JSON
 * failure ends in an error box, not an exception.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Windows;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace MelroNor;

internal partial class Module1
{
    /// <summary>
    /// One client is shared by every identify call instead of being created per click.
    /// </summary>
    private static readonly HttpClient pcmClient = new HttpClient();

    /// <summary>
    /// Shows the change-detection features of the CM layer at the clicked point (Web Mercator x, y).
    /// </summary>
    public static async void Callpcmapi(double x, double y, string layerName)
    {
        // A zero-size box with both corners on the point: x=10.5, y=20 gives "10.5,20,10.5,20".
        // Invariant culture keeps '.' as the decimal separator.
        string point = string.Format(CultureInfo.InvariantCulture, "{0},{1},{0},{1}", x, y);
        string apiCall = string.Format("{0}service=WFS&version=2.0.0&request=GetFeature&typeNames={1}&outputFormat=application/json&bbox={2},EPSG:3857&dorlavan_api_key={3}",
            PCMIdentify.pcmBaseURL, layerName, point, LogInWindowViewModel.ApiStreamToken);
        try
        {
            HttpResponseMessage response = await pcmClient.GetAsync(apiCall);
            response.EnsureSuccessStatusCode();
            // A reply without a "features" key gives null, which is handled with the empty case
            // below. A value that isn't an array fails the cast and goes to the catch.
            JArray features = (JArray)JObject.Parse(await response.Content.ReadAsStringAsync())["features"];

            if (features == null || features.Count == 0)
            {
                MessageBox.Show("No change detected at this point.", "CM Identify", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var info = new StringBuilder();
            foreach (JToken feature in features)
            {
                foreach (JProperty property in ((JObject)feature["properties"]).Properties())
                {
                    info.AppendLine(property.Name + ": " + property.Value);
                }
                // A blank line separates one feature's properties from the next.
                info.AppendLine();
            }
            MessageBox.Show(info.ToString(), "CM Identify: " + layerName, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            string errMsg = "Could not get CM metadata, please try again. Error: \n" + ex.Message;
            MessageBox.Show(errMsg, "CM service metadata error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
