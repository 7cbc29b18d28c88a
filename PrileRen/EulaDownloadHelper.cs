/*
 * Downloads the end-user license text for the current UI language and returns it as a string.
 * DownloadEula builds the URL from an environment override or the default license address plus the
 * language code, saves the response as a JSON file in the shared download folder, and hands that
 * file to InitializeFromFile, which reads out the localizedEulaText field. Any failure is logged
 * and yields null.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace PrileRen
{
    public class EulaDownloadHelper
    {
        public static string DownloadEula()
        {

            try
            {

                // en-US becomes en, and a culture name with no dash is used whole. A null culture
                // makes IndexOf throw, which the catch turns into null.
                var locale = System.Threading.Thread.CurrentThread.CurrentUICulture?.ToString();
                var dashIndex = locale.IndexOf('-');
                if (dashIndex >= 0)
                {
                    locale = locale.Substring(0, dashIndex);
                }
                // When set, the environment variable replaces the whole base address; the language
                // is appended in lower case.
                var eulaUrl = (OperatingSystemHelper.GetEnvironmentVariable("DRADATIA_EULA") ?? GlobalConstants.EulaUri) + locale.ToLower();

                string eulaJsonFolderPath = GlobalConstants.DownloadDirectory;
                if (!Directory.Exists(eulaJsonFolderPath))
                {
                    Directory.CreateDirectory(eulaJsonFolderPath);
                }

                // DownloadDirectory ends with a separator, so plain concatenation forms the file
                // path.
                if (NetworkHelper.LoadFileFromUri(eulaUrl, eulaJsonFolderPath + "DRADATIA_Eula.json", null))
                {
                    return InitializeFromFile(eulaJsonFolderPath + "DRADATIA_Eula.json");
                }
                else
                {
                    TalriraLogger.Instance.LogMessage("EulaHelper::DownloadEula LoadFileFromUri failed with URI: " + eulaUrl);
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("EulaHelper::DownloadEula Exception occurred. Error Message:" + ex.GetType().Name + ":" + ex.Message);
            }
            return null;
        }

        private static string InitializeFromFile(string uri)
        {
            try
            {
                var jsonFileContents = File.ReadAllText(uri);
                dynamic eulaJson = JsonConvert.DeserializeObject(jsonFileContents);
                // A missing field yields null, which the empty check below rejects.
                string eulatext = (string)eulaJson.localizedEulaText;


                if (!string.IsNullOrEmpty(eulatext))
                {
                    TalriraLogger.Instance.LogMessage("EulaHelper::InitializeFromFile Successfully downloaded and initialized eula content.");
                    return eulatext;
                }
                else
                {
                    TalriraLogger.Instance.LogMessage("EulaHelper::InitializeFromFile Downloaded eula content is null or empty.");
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.LogMessage("EulaHelper::InitializeFromFile Exception occurred while initialize json file. Error Message:" + ex.GetType().Name + ":" + ex.Message);
            }
            return null;
        }

    }
}
