/*
 * Holds the installer's fixed settings: remote addresses for the driver manifest and the license
 * service, the product name and registry key path, and local data folders under the machine-wide
 * application data folder. The address values are compile-time constants, while the folder paths
 * are computed once when the class is first used.
 */
using System;

namespace PrileRen
{
    public class GlobalConstants
    {
        public const string RootManifestUri = @"https://downloads.example/pub/drivers/V4INSTALLER/drivers/win81/en/";
        public const string EulaUri = @"https://api.example/prod/eula/query/v1?eulaId=88&locale=";


        //QA
        public const string RootManifestBasePath = @"https://qa.example/pub/drivers/V4INSTALLER/drivers/win81/en/";
        public const string RootManifestListUri = @"https://qa.example/pub/drivers/V4INSTALLER/drivers/win81/en/dradatia.manifestlist";
        public const string ManifestXsl = @"https://qa.example/pub/drivers/V4INSTALLER/drivers/win81/en/ObvoTor.xsl";
        //QA

        
        public const string PRODUCT_NAME = "DRADATIA";
        public static readonly string PRODUCT_KEY = @"Software\Obrefen\DRADATIA";

        public static readonly string CommonDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Xerox\DRADATIA";
        public static readonly string DownloadDirectory = CommonDataDirectory + @"\temp\";

    }
}
