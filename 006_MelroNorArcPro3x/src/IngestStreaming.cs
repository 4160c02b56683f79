/*
 * Places a streaming order for one catalog item by posting a JSON order to the ordering service
 * and reporting the outcome in a message box. The token and the notification recipient are read
 * from static values on LogInWindowViewModel, so login must have set them first. BaseURL also
 * comes from that class through the static using.
 */
using ArcGIS.Desktop.Framework.Dialogs;
using MelroNor;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using static MelroNor.LogInWindowViewModel;

namespace MelroNor
{
    internal class IngestStreaming
    {
        /// <summary>
        /// Reports every outcome by dialog rather than by return value or exception: request errors
        /// land in the catch, and non-success status codes give a warning.
        /// </summary>
        public static async Task IngestImageToStreaming(string catID)
        {
            // Customer description
            string customerDescription = "Ingest to Streaming ArcPro";

            string token = LogInWindowViewModel.ApiStreamToken;

            // User that is logged in
            string notificationEmail = LogInWindowViewModel.UserName;

            // Create the JSON payload using the w_cat_id and email
            var jsonObject = new
            {
                source = new
                {
                    description = customerDescription,
                    itemIds = new[] { catID },
                },
                policies = new[]
                {
                    new { name = "mgp_online_streaming" }
                },
                sourceApplication = new { name = "ArcPro MGP" },
                notifications = new[]
                {
                    new { key = "email", endpoint = notificationEmail, value = "INITIAL_FINAL" }
                }
            };
            // Serialize the JSON object to a string
            string jsonBody = JsonConvert.SerializeObject(jsonObject);

            // Create an HttpClient instance
            using var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(50) };

            // Create the content for the POST request
            using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            // Make the POST request
            try
            {
                using HttpResponseMessage response = await client.PostAsync(BaseURL + $"/ordering/v1/pipelines/imagery/map-ready/order?dorlavan_api_key={token}", content);

                //Make messagebox if order was successful
                if (response.IsSuccessStatusCode)
                {
                    // A 2xx status only means the order was accepted; this method neither waits
                    // for nor checks when the streaming image becomes available.
                    string message = $"Image {catID} has been successfully ordered and an email with the order status of “RECEIVED” has been sent to you. You will receive an email with the order status of “SUCCESS” when the online image is available.";
                    MessageBox.Show(message, "Success");
                }
                else
                {
                    // The response body and status code are discarded, so the warning carries only
                    // the item id.
                    string messageFailed = $"Image {catID} did not get ordered correctly";
                    MessageBox.Show(messageFailed, "Warning");
                }


            }
            catch (Exception ex)
            {
                // Reached on connection errors and also when the 50-second Timeout elapses, since
                // HttpClient signals a timeout by throwing.
                string messageException = $"There was a problem when trying to order an image to online streaming: " + ex.Message;
                MessageBox.Show(messageException, "Warning");
            }
        }
    }

}
