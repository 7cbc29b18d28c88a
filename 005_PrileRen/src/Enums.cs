namespace PrileRen
{
    public class Enums
	{
		/// <summary>
		/// Member order sets the underlying integer values, so inserting a member shifts later ones
		/// for any code storing them as numbers.
		/// </summary>
		public enum ComponentStatus
		{
			V3_RECOMMENDED,
			INSTALLED,
			COMPONENT_OUT_OF_DATE,
			COMPONENT_MISSING
		}
		/// <summary>
		/// NOT_APPLICABLE covers queues that have no desktop app at all.
		/// </summary>
		public enum DesktopApplicationStatus // whether or not the active Desktop App for the queue is installed
		{
			INSTALLED,
			OUT_OF_DATE,
			NOT_INSTALLED,
			NOT_APPLICABLE
		}
		public enum DiscoveryState
		{
			ACTIVE,
			INACTIVE,
			COMPLETING,
			COMPLETE
		}
		public enum DownloadStatus
		{
			NOT_STARTED,
			IN_PROGRESS,
			COMPLETED,
			FAILED
		}
		public enum ErrorState
		{
			UNKNOWN_ERROR,
			OS_ERROR,
			DOWNLOAD_ERROR,
			PRINT_QUEUE_ERROR,
			PORT_ERROR,
			PRINT_DRIVER_ERROR,
			SCAN_ERROR,
			WSDA_ERROR,
		}
		/// <summary>
		/// Values are explicit, so these members keep their numbers if the list is reordered.
		/// </summary>
		public enum IPVersion
        {
			UNKNOWN = 0,
			IPV4 = 1,
			IPV6 = 2,
		}
		public enum InstallRequestStatus
		{
			NOT_SUPPORTED,
			INSTALL_REQUESTED,
			NO_INSTALL_REQUESTED,
			ALREADY_INSTALLED
		}

		public enum InstallStatus
		{
			INSTALL,
			DO_NOT_INSTALL
		}

		/// <summary>
		///  What is the stage that we are currently processing
		/// </summary>
		public enum InstallationStage
		{
			PREPARING,
			PROCESSING_STOREAPP,
			PROCESSING_DESKTOP_APPLICATION,
			PROCESSING_DRIVER,
			PROCESSING_QUEUE,
			PROCESSING_SCAN_APPLICATION,
		}

		/// <summary>
		/// Members are grouped by stage (desktop app, driver, queue, scanner, store app) before the
		/// final results.
		/// </summary>
		public enum InstallationState
		{
			WAITING,
			NOT_STARTED,
			PENDING_INSTALL,
			ANALYZING,
			ANALYZING_COMPLETED,
			DESKTOP_APP_VERIFYING,
			DESKTOP_APP_DOWNLOADING,
			DESKTOP_APP_UNINSTALLING,
			DESKTOP_APP_INSTALLING,
			DESKTOP_APP_COMPLETED,
			DESKTOP_APP_NOT_REQUIRED,
			DESKTOP_APP_FAILED,
			DRIVER_VERIFYING,
			DRIVER_DOWNLOADING,
			DRIVER_EXTRACTING,
			DRIVER_ADDINGTO_STORE,
			DRIVER_INSTALLING,
			DRIVER_INSTALL_COMPLETED,
			DRIVER_INSTALL_FAILED,
			DRIVER_NOT_REQUIRED,
			QUEUE_CREATING,
			QUEUE_UPDATING,
			QUEUE_CREATION_COMPLETED,
			QUEUE_CREATION_FAILED,
			QUEUE_UPDATED,
			SCANNER_VERIFYING,
			SCANNER_DRIVER_DOWNLOADING,
			SCANNER_INSTALLING,
			SCANNER_UNINSTALLING,
			SCANNER_INSTALL_COMPLETED,
			SCANNER_INSTALL_FAILED,
			SCANNER_CONNECTING,
			STOREAPP_VERIFYING,
			STOREAPP_REMOVING,
			STOREAPP_DOWNLOADING,
			STOREAPP_INSTALLING,
			STOREAPP_FAILED,
			STOREAPP_COMPLETED,
			STOREAPP_ASSOCIATING,
			STOREAPP_INF_ASSOCIATING,
			STOREAPP_ASSOCIATION_FAILED,
			/// <summary>
			///  When all items both --analyse and install completed successtully
			/// </summary>
			SUCCESSFULLY_COMPLETED,
			COMPLETED_WITH_ERRORS,
			

		}


		public enum InstallationStatus
		{
			NOT_STARTED,
			SUCCESS,
			FAILURE,
			INSTALLATION_NOT_NECESSARY,
			ALREADY_INSTALLED
		}

		public enum InstalledDriverTypes
		{
			NO_SUPPORTED_TYPE_FOUND,
			V3_ONLY_INSTALLED,
			V4_ONLY_INSTALLED,
			BOTH_V3_V4_INSTALLED,
		}

		public enum ManifestParseResults{
			Unknown,
			Success,
			BadParse,
			Abort,
			ProdManifest,
		}

		public enum ManifestType
		{
			LocalManifest,
			PublicManifest
		}

		public enum ManualSearchState
		{
			INITIAL,
			CONNECTING,
			TRY_AGAIN,
			PRINTER_NOT_FOUND
		}

		public enum OSTypes
		{
			Unsupported,
			Any,
			Windows7,
			Windows8,
			Windows81,
			Windows10,
			Windows11
		}

		public enum OperationType
		{
			INSTALL_DRIVER,
			INSTALL_QUEUE,
			INSTALL_STOREAPP
		}

		/// <summary>
		/// Explicit values, with Unknown as 0 so a default-initialised field reads as unknown.
		/// </summary>
		public enum PDL
		{
			Unknown = 0,
			PS = 1,
			PCL = 2,
			PCL6 = 3,
			XPS = 4,
			PDF = 5,
			PCLm = 6
		}

		public enum PlatformVersion
		{
			NONE,
			V3,
			V4,
			IPP
		}
		public enum PopupContext
		{
			NONE,
			QUEUE_NAME,
			DUPLICATE_QUEUENAME,
			PLATEFORM,
			PDL,
			SCAN,
			PASSTHROUGH,
			STOREAPP
		}

		public enum QueueItemStatus
		{
			NEW_QUEUE,
			MISSING_COMPONENTS,
			MISSING_STOREAPP_COMPONENTS,
			MISSING_EXTENSION_INF_COMPONENTS,
			NEW_SOFTWARE_RECOMMENDED,
			NEW_SOFTWARE_AND_UPDATE,
			UPDATES_AVAILABLE,
			NEW_OR_UPDATE_AVAILABLE,
			NO_SCAN_DRIVER,
			JUST_INSTALLED,
			PREVIOUSLY_INSTALLED,
			ADVANCED,
			NOT_RECOMMENDED,
			NOT_INSTALLED,
			REINSTALL_AVAILABLE,
			READY_TO_INSTALL,
			READY_TO_UPDATE,
			INSTALLING,
			UPDATING,
			WAITING_TO_INSTALL,
			WAITING_TO_UPDATE,
			INSTALL_COMPLETE,
			UPDATE_COMPLETE,
			INSTALL_ERROR,
			UPDATE_ERROR
		}

		public enum RUNMODE
		{
			CONSOLE,
			APPLICATION,
			APPLICATION_RELOAD
		}

		public enum RelaunchActionType
		{
			QUICK,
			REPAIR,
			ADVANCED,
			UPDATE
		}

		public enum SAManifestParseResults
		{
			Success,
			BadParse,
		}
		public enum ScanDriverStatus 
        {
			INSTALLED,
			OUT_OF_DATE,
			NOT_INSTALLED
        }
        public enum ScanStatus
        {
			INSTALLED,
			UNSUPPORTED,
			OUT_OF_DATE,
			INSTALL_REQUIRED
        }

        public enum UpToDateStatus
		{
			UPTODATE,
			OUTOFDATE,
			NOTINSTALLED,
			UNSUPPORTED
		}
		public enum Update
		{
			RECOMMENDED,
			BASIC
		}

		public enum UpdateType
		{
			NONE,
			UPDATE,
			UPDATE_TO_GPD,
			UPDATE_TO_TRADITIONAL,
			INSTALL
		}

		public enum DRADATIAMode
		{
			NORMAL,
			TARGETED,
			MINIMAL
		}

		public enum DradatiaState
		{
			INITIAL,
			APP_ALREADY_RUNNING,
			UNSUPPORTED_PROCESS_TYPE,
			UNSUPPORTED_OS,
			CONNECTING_OBREFEN_NETWORK,
			CONNECTING_OBREFEN_NETWORK_ERROR,
			PRINTER_ALREADY_INSTALLED,
			EULA,
			MANIFEST_ERROR,
			UPDATE_REQUIRED,
			PRINTER_SELECTION,
			MANUAL_SEARCH,
			OFFLINE_MODEL_SELECTION,
			ADVANCED_INSTALL,
			INSTALLATION,
			INSTALL_COMPLETE,
			UPDATE,
			REPAIR,
			MANIFEST_PICKER,
			MANIFEST_RELOAD
		}

	}

}
