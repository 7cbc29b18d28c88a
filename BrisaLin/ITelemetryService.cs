using System.Collections.Generic;

namespace BrisaLin
{
    /// <summary>
    /// This class is responsible for creating telemetry service logs for CCTK
    /// </summary>
    public interface ITelemetryService
    {        
        /// <summary>
        /// Track Installation completion event. This can be triggered at any time after an installation has been completed.
        /// </summary>
        /// <param name="installationItem">The IInstallationItem</param>
        void TrackInstallationEvent(IInstallationItem installationItem);

        /// <summary>
        /// This methos shall monitor all events from both the applications and track the event as needed.
        /// </summary>
        /// <param name="eventType">Type of event: Discovery, undiscovery, install, etc.</param>
        /// <param name="properties">Event info.</param>
        /// <param name="metrics">Event data metric. I.E. Install Succeeded.</param>
        void TrackEvent(string eventType, Dictionary<string, string> properties = null, Dictionary<string, double> metrics = null);

        /// <summary>
        /// Track event which printer registration occurs.
        /// </summary>
        void TrackRegistration();

        /// <summary>
        /// Flush the telemetry information, and end our session.
        /// </summary>
        void Flush();
    }
}
