using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Newtonsoft.Json;

namespace AlnoTro.Utilities
{
    public class CommonUtility
    {
        /// <summary>
        /// Returns true only when both values are non-null and non-empty. Whitespace-only values
        /// still pass.
        /// </summary>
        public static bool IsUserAndPasswordValid(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return false;
            }

            return true;
        }

        public static void DisplayAlert(string message)
        {
        }

        /// <summary>
        /// Toggles the label. An enabled label is disabled and blanked; a disabled one is enabled
        /// and shows labelText.
        /// </summary>
        public static bool IsLabelVisible(Label myLabel, string labelText)
        {
            bool visible = false;

            if (myLabel.IsEnabled)
            {
                myLabel.IsEnabled = false;
                myLabel.Content = string.Empty;
            }
            else
            {
                myLabel.IsEnabled = true;
                myLabel.Content = labelText;
            }

            return visible;
        }

        /// <summary>
        /// Flips the button's IsEnabled state each time it is called.
        /// </summary>
        public static bool IsButtonEnable(Button myButton)
        {
            bool isEnabled = false;

            if (myButton.IsEnabled)
            {
                myButton.IsEnabled = false;
            }
            else
            {
                myButton.IsEnabled = true;
            }

            return isEnabled;
        }

        public static bool IsTextBoxEnable(TextBox myEntry)
        {
            bool isEnabled = false;

            if (myEntry.IsEnabled)
            {
                myEntry.IsEnabled = false;
            }
            else
            {
                myEntry.IsEnabled = true;
            }

            return isEnabled;
        }

        public static bool IsSwitchEnable(ToggleSwitch mySwitch)
        {
            bool isEnabled = false;

            if (mySwitch.IsEnabled)
            {
                mySwitch.IsEnabled = false;
            }
            else
            {
                mySwitch.IsEnabled = true;
            }

            return isEnabled;
        }

        /// <summary>
        /// Serializes data with Newtonsoft.Json, posts it and parses the response body into an
        /// untyped object. An empty body deserializes to null.
        /// </summary>
        public static async Task<object> PostAsJsonAsync(string url, object data)
        {
            var client = new HttpClient();
            var json = JsonConvert.SerializeObject(data);
            var content = new StringContent(json);
            // Set explicitly because StringContent otherwise sends text/plain.
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            var response = await client.PostAsync(url, content);

            var responseContent = await response.Content.ReadAsStringAsync();
            var jsonResponse = JsonConvert.DeserializeObject<object>(responseContent);
            return jsonResponse;
        }
    }
}
