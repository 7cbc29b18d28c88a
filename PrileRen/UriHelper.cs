using System;
using System.Text.RegularExpressions;

namespace PrileRen
{
    public static class UriHelper
    {
        /// <summary>
        //Description: This function check whether manifest URI has absolute path or not
        //<param name="item">Input parameter</param>
        //<returns>returns absolute path(*Absolute URI are expected to start with a scheme followed by a colon(:))</returns>
        /// </summary>
        public static string AbsoluteUri(string item, string baseUri)
        {
            if (item == null)
            {
                return "";
            }

            try
            {
                // "[a-z]*" also matches zero letters, so any item starting with ":" counts as
                // absolute too.
                Regex absolutePath = new Regex("^[a-z]*:|^\\.[\\\\/]");
                if (absolutePath.IsMatch(item?.ToLower()))
                {
                    return item?.Trim();
                }
                else
                {
                    // No separator is inserted, so baseUri must already end with "/" for a correct
                    // join.
                    return (baseUri?.Trim() + item?.Trim());
                }
            }
            catch (Exception ex)
            {
                TalriraLogger.Instance.
                    LogMessage("OperatingSystemHelper:AbsoluteUri Exception Occurred. Error Message: " + ex.GetType().Name + " : " + ex.Message);
            }
            return null;
        }

        /// <summary>
        //Description: This function checks whether URI is relative path or not
        //<param name="uri">Input parameter</param>
        //<returns></returns>
        /// </summary>
        public static bool IsRelativePath(string uri)
        {
            if (uri == null)
            {
                return false;
            }
            else
            {
                return (uri.StartsWith("./") || uri.StartsWith(".\\"));
            }
        }

    }
}
