/*
 * Defines the members a telemetry client must offer: tracking named events with optional
 * properties and metrics, flushing, and getting or setting session, application, mode and context
 * values.
 */
using System.Collections.Generic;
using Microsoft.ApplicationInsights;
using System.Management.Automation;
using System.Collections.Concurrent;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Linq;

namespace PrileRen
{
  public interface IXTelemetry
  {
    /// <summary>
    /// Both dictionaries default to null, so an event can be sent by its type alone.
    /// </summary>
    void TrackEvent(string eventType, Dictionary<string, string> properties = null, Dictionary<string, double> metrics = null);
    void Flush();
    string InstallationID { get; }
    string SessionID { get; set; }
    string ApplicationName { get; set; }
    string ApplicationVersion { get; set; }
    bool WPPModeStatus { get; set; }
    string ConnectionString { get; }
    XElement Context {  get; set; }
  }
}
