using System;
using System.Threading.Tasks;
using System.Resources;
using MiviRa;
using PrileRen;
using PrileRen.Enums;
using ObvoTor;


namespace BrisaLin
{
    /// <summary>
    /// Base service for using BrisaLin
    /// </summary>
    public class DRADATIAServices : IDisposable, IXSSServices
    {
        /// <summary>
        /// Holds the printer chosen through AddSelectedPrinter; it stays null until that call, and
        /// Register checks it for null before use.
        /// </summary>
        private IPrinterItem _selectedPrinter = null;

        public ITelemetryService TelemetryService { get; }
        public IXManifest Manifest { get; }
        public IDeviceDiscoveryService DeviceDiscoveryService { get; }
        public IDriverSelectionService DriverSelectionService { get; }
        public IInstallationService InstallationService { get; }
        public IInstallationHelperService InstallationHelperService { get; }
        public IQueueService QueueService { get; }
        public IQueueStatus QueueStatus { get; }



        public RUNMODE Mode { get; set; }

        public IInstallationItem InstallationItem { get; set; }

        public bool IsTargeted { get; set; }
        public bool AutoAccept { get; set; }
        private bool IsIPPOnlySupported { get; set; }

        public bool AllowIPPQueueInstall { get; set; }

        public String SearchPrinterText { get; set; }

        public ResourceManager Resourcemanager { get; }

        /// <summary>
        /// This property is set to true if installed PSA extension INF version is not recent than the version in the manifest file.
        /// Other way if it is set to true that means there is newer PSA extension INF as exected in manifest file.
        /// This is set in the start and used to check if PSA extension INF update in the device is required or not. 
        /// </summary>
        public Boolean IsPSAExtensionINFUpdatedNeeded { get; set; }

        /// <summary>
        ///     Default constructor. Will initialize this service and requisite services.
        /// </summary>
        public DRADATIAServices(RUNMODE mode = RUNMODE.RUNMODE_INTERACTIVE, ManifestInfo info = null, ResourceManager resourceManager = null)
        {


            Mode = mode;
            Resourcemanager = resourceManager;

            // The application version is fixed here and handed to the manifest, which reports it
            // back as a version warning or error when the two do not match.
            Version version = new Version("2.5.10.0");
            TalriraLogger.Instance.LogMessage($"DRADATIAServices DRADATIA Application version {version}");
            Manifest = new XManifest(version, mode);
            // In background mode the manifest comes from the caller's ManifestInfo rather than
            // being loaded by XManifest, so info must not be null in this mode.
            if (mode == RUNMODE.RUNMODE_BACKGROUND)
            {
                Manifest.UpdateManifestResult(Manifest.InitializeFromXml(info.Xml));

                Manifest.ManifestSource = info.Location;
            }
            var result = Manifest.GetManifestResult();


            // On a version warning or error only the helper and telemetry services are built;
            // every other service property stays null for the life of this object.
            if (result.Result == ManifestParseResults.MANIFEST_WARN_INVALID_VERSION || result.Result == ManifestParseResults.MANIFEST_ERROR_INVALID_VERSION)
            {

                InstallationHelperService = new InstallationHelperService(this);
                TelemetryService = new TelemetryService(this);
                TalriraLogger.Instance.LogMessage($"DRADATIAServices Manifest Error. {result.Result}");
                // A console run ends the process here with exit code 0; interactive and background
                // runs return an object with only some services set.
                if (Mode == RUNMODE.RUNMODE_CONSOLE)
                {
                    Console.WriteLine("Manifest Error.");
                    Environment.Exit(0);
                }
                else
                {
                    return;
                }


            }

            // This is read only after the manifest has parsed with no version problem, so the
            // early return leaves it false.
            AllowIPPQueueInstall = Manifest.GetIPPQueueInstallationSupportStatus();

            // The helper service is built first because the IPP check and the PSA extension INF
            // check below call it from within this constructor.
            InstallationHelperService = new InstallationHelperService(this);
            TelemetryService = new TelemetryService(this);
            InstallationService = new InstallationService(this);
            DeviceDiscoveryService = new DeviceDiscoveryService(this);
            DriverSelectionService = new DriverSelectionService(this);
            QueueService = new QueueService(this);
            QueueStatus = new QueueStatus(this);

            // An IPP-only environment is a Windows protected mode or an Arm64 device, and the
            // manifest is told the result so it can choose IPP paths.
            IsIPPOnlySupported = InstallationHelperService.GetWindowsProtectedModeStatus() || OperatingSystemHelper.IsArm64Device();
            Manifest.UpdateIPPEnvironmentStatus(IsIPPOnlySupported);


            // This runs last because it needs the manifest and the helper service that were set up
            // above.
            this.CheckAndUpdateInstalledPSAExtensionINFVersion();


        }


        /// <summary>
        /// This is public so it can run again after an install and refresh the flag without
        /// building a new service.
        /// </summary>
        public void CheckAndUpdateInstalledPSAExtensionINFVersion() {

            // To know if installed PSA extension INF is recently updated or not. 
            // manifest.xml has PSAExtensionINF version, which is always 
            // recently updated. 
            // Example :: 
            // if installed version is 3.5.0.0 and existing version is 3.4.0.0, then INF is updated. 
            // if installed version is 3.5.0.0 and existing version is 3.5.0.0, then INF is updated.
            // if installed version is 3.5.0.0 and existing version is 3.6.0.0, then INF is not updated.
            // other case it is not a problem. 
            IsPSAExtensionINFUpdatedNeeded = Manifest.StoreAppInfo != null && !(InstallationHelperService.GetInstalledPSAExtensionINFVersion() >= new Version(Manifest.GetPSAExtensionINFVersion()));

        }


        public bool IsIPPOnlySupportedEnvironment()
        {
            return this.IsIPPOnlySupported;
        }
        public IPrinterItem GetSelectedPrinter()
        {
            return _selectedPrinter;
        }
        /// <summary>
        /// The printer is always replaced, but its QueueToInstall changes only when a queue is
        /// given; a null queue leaves any earlier choice on the printer.
        /// </summary>
        public void AddSelectedPrinter(IPrinterItem printerItem, IQueueItem queueItem)
        {
            _selectedPrinter = printerItem;

            // If a queue is supplied, then it is the queue to install
            if (queueItem != null)
            {
                _selectedPrinter.QueueToInstall = queueItem;
            }

        }

        public void Register()
        {
            // Telemetry is sent only when a registration page really opens; the null-conditional
            // call allows for a service that has no telemetry.
            if (_selectedPrinter != null && !String.IsNullOrEmpty(_selectedPrinter.RegistrationUri))
            {
                TelemetryService?.TrackRegistration();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_selectedPrinter.RegistrationUri) { UseShellExecute = true });
                TalriraLogger.Instance.LogMessage($"DRADATIAServices::Register Registering {_selectedPrinter.deviceInfo?.IPAddress} with RegistrationUri : {_selectedPrinter.RegistrationUri}");
            }
            else
            {
                // The log names which check failed: a null printer first, then an empty
                // registration URL.
                TalriraLogger.Instance.LogMessage($"DRADATIAServices::Register Unable to start registration {(_selectedPrinter == null ? "Printer obj null" : String.IsNullOrEmpty(_selectedPrinter.RegistrationUri) ? "Registration url is null or empty" : "")}");
            }

        }

        /// <summary>
        /// This maps the resource string IDS_URL_LANGUAGE to a locale code; an unknown value, a
        /// null value or a missing ResourceManager gives "en-us".
        /// </summary>
        private string getCurrentLocale()
        {
            string locale = "en-us"; // default country language code

            var resource = this.Resourcemanager?.GetString("IDS_URL_LANGUAGE");

            switch (resource)
            {
                case "arabic": locale = "ar-eg"; break;
                case "bulgarian": locale = "en-bg"; break;
                case "catalan": locale = "es-es"; break;
                case "croatian": locale = "en-hr"; break;
                case "czech": locale = "cs-cz"; break;
                case "dansk": locale = "da-dk"; break;
                case "german": locale = "de-de"; break;
                case "greek": locale = "el-gr"; break;
                case "english": locale = "en-us"; break;
                case "spanish": locale = "es-es"; break;
                case "finnish": locale = "fi-fi"; break;
                case "french": locale = "fr-fr"; break;
                case "hebrew": locale = "he-il"; break;
                case "hungarian": locale = "hu-hu"; break;
                case "italian": locale = "it-it"; break;
                case "japanese": locale = "en-us"; break;
                case "korean": locale = "en-us"; break;
                case "dutch": locale = "nl-nl"; break;
                case "norwegian": locale = "no-no"; break;
                case "polish": locale = "pl-pl"; break;
                case "portuguese": locale = "pt-br"; break;
                case "romanian": locale = "ro-ro"; break;
                case "russian": locale = "ru-ru"; break;
                case "swedish": locale = "sv-sv"; break;
                case "turkish": locale = "tr-tr"; break;
                case "ukrainian": locale = "uk-ua"; break;
                case "simple-chinese": locale = "en-us"; break;
                case "traditional-chinese": locale = "en-us"; break;
            }
            return locale;

        }

        public void ViewObrefenKnowledge()
        {

            // A null URI means the manifest has no knowledge base link, and the call then does
            // nothing.
            string uri = Manifest.GetXPSEKnowledgeBaseUri();
            if (uri != null)
            {
                // Example: ".../{locale}/kb" becomes ".../de-de/kb" when the resource language is
                // "german".
                uri = uri.Replace("{locale}", this.getCurrentLocale());
                // The page is opened on a worker thread so the caller is not held up while the
                // shell launches the URI.
                Task.Run(() =>
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
                });
            }
        }



        public void Dispose()
        {
        }
    }
}
