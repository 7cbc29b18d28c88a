/*
 * Fetches the EULA text and prints it to the console. When the download returns null or empty
 * text, it only writes a log entry and prints nothing.
 */
using System;
using PrileRen;

namespace MeldeBex.Console
{
    public class EulaHelper
    {
        public static void DownloadAndDisplayEula()
        {
            string outputEulaText = EulaDownloadHelper.DownloadEula();

            if (!string.IsNullOrEmpty(outputEulaText))
            {
                System.Console.WriteLine(outputEulaText);
            }
            else
                TalriraLogger.Instance.LogMessage("EulaHelper::DownloadAndDisplayEula Unable to download Eula from obrefen.com, hence loading local EULA");
        }
    }
}
