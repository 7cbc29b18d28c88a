using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PrileRen.Enums;
using System.Xml.XPath;

namespace ObvoTor
{
    /// <summary>
    /// Description of the printer configuration from manifest.
    /// </summary>
    public class PrinterModel : IPrinterModel, INotifyPropertyChanged
    {
        /// <summary>
        /// SysObjectIds configured for corresponding model.
        /// </summary>
        public List<string> SysObjectIds { get; private set; } = new List<string>();

        /// <summary>
        /// List of printer drivers and Plug-Ins (PrintByGui driver) available for the corresponding model.
        /// </summary>
        public List<IDriverItem> Drivers { get; private set; } = new List<IDriverItem>();

        /// <summary>
        /// Xml descriptiopn of printer/Printer Driver. Called if printer driver is selected and determine corresponding manifest description.
        /// </summary>
        /// <param name="xml">Xml descriptiopn of printer from manifest.</param>
        public PrinterModel(XElement xml)
        {
            Name = xml.Element("Name")?.Value;
            // Each SysObjectIds element adds one entry. If there are none, the list is empty.
            SysObjectIds = xml.Elements("SysObjectIds").Select(i => i.Value).ToList();
            USBProductId = xml.Element("USBProductId")?.Value;
            USBVendor = xml.Element("USBVendor")?.Value;
            USBPnpId = xml.Element("USBPnpId")?.Value;
            // The root's BaseDirGraphics is prefixed with plain concatenation and no separator, so
            // "Img/" and "a.png" give "Img/a.png".
            GraphicSmall = xml.Document.Root.Element("BaseDirGraphics").Value + xml.Element("GraphicSmall")?.Value;
            GraphicLarge = xml.Document.Root.Element("BaseDirGraphics").Value + xml.Element("GraphicLarge").Value;
            // This must run after GraphicLarge is set. A missing or empty GraphicSmall falls back
            // to the large picture.
            if (string.IsNullOrEmpty(xml.Element("GraphicSmall")?.Value))
            {
                GraphicSmall = GraphicLarge;
            }
            string recPdl = xml.Element("RecommendedPdl").Value;
            // The match is case-sensitive. Anything other than "PS" or "PCLm", including an empty
            // value, becomes PCLXL.
            RecommendedPdl = (recPdl == "PS" ? PDL.PS : recPdl == "PCLm" ? PDL.PCLm : PDL.PCLXL);
            // Only an exact "V4" or "V3" selects a version. Any other value gives ANY.
            RecommendedPlatform = xml.Element("RecommendedPlatform").Value == "V4" ? PlatformVersion.V4 : xml.Element("RecommendedPlatform").Value == "V3" ? PlatformVersion.V3 : PlatformVersion.ANY;
            ScanManager = xml.Element("ScanManager")?.Value;
            IPPQueueSupport = xml.Element("IPPQueueSupport")?.Value;
            // The value stays a string, and a missing or empty entry becomes "False".
            if (string.IsNullOrEmpty(IPPQueueSupport))
            {
                IPPQueueSupport = "False";
            }
            // Drivers come from the first Model anywhere in the document whose Name equals this
            // one, not necessarily from this element, so for duplicate names the first match wins.
            // A null Name never matches here and falls through to the fallbacks.
            XElement currentXml = xml.Document.Descendants("Model").FirstOrDefault(m => m.Elements("Name").Any(n => n.Value == Name));
            // Fallback order is a Model with an empty Name first, then a Model with no Name
            // element. The leading // searches the whole document.
            if (currentXml == null)
            {
                // Search for root with empty name
                currentXml = xml.XPathSelectElement($"//Model[Name='']");
                if (currentXml == null)
                {
                    // Search for root with no name tags
                    currentXml = xml.XPathSelectElement($"//Model[not (Name)]");
                }
            }
            // Only drivers with a name
            foreach (var item in currentXml.XPathSelectElements(".//Drivers//*[Name]"))
            {
                // Only elements under Drivers, at any depth, that have a Name child become
                // drivers. Each one also receives this model's Name.
                Drivers.Add(new DriverItem(item, Name));
            }

        }

        /// <summary>
        /// Name of printer model.
        /// </summary>
        public string Name { get; private set; }

        // <summary>
        /// USB ProductId of printer model.
        /// </summary>
        public string USBProductId { get; private set; }

        // <summary>
        /// USB Vendor of printer model.
        /// </summary>
        public string USBVendor { get; private set; }

        // <summary>
        /// PNP Id of printer model.
        /// </summary>
        public string USBPnpId { get; private set; }

        // <summary>
        /// Must be a path relative to the application.
        /// Relative to the device root directory.
        /// Should be a small image.
        /// </summary>
        public string GraphicSmall { get; private set; }

        // <summary>
        /// Path must be relative to the device's root directory
        /// Should be a large image.
        /// </summary>
        public string GraphicLarge { get; private set; }

        /// <summary>
        /// Recommended PDL for this printer model.
        /// </summary>
        public PDL RecommendedPdl { get; private set; }

        /// <summary>
        /// Recommended platform for this printer model.
        /// </summary>
        public PlatformVersion RecommendedPlatform { get; private set; }

        /// <summary>
        /// Scan manager if exists.
        /// </summary>
        public string ScanManager { get; private set; }

        /// <summary>
        /// IPP queue support if exists. Default is false.
        /// </summary>
        public string IPPQueueSupport { get; private set; }

        /// <summary>
        /// Flag which indicates if the model matches currently displayed filter pattern.
        /// </summary>
        private bool _IsSearchPatternMatches = true;

        /// <summary>
        /// Flag which indicates if the model matches currently displayed filter pattern.
        /// </summary>
        public bool IsSearchPatternMatches
        {
            get { return this._IsSearchPatternMatches; }
            set
            {
                // PropertyChanged is raised on every set, even when the value is unchanged. Models
                // start as matching, so all of them show before any filter runs.
                this._IsSearchPatternMatches = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// propertychanged event handler which notifies about propertychanged in the view model
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shows that property has been changed and ui needs to be updated.
        /// </summary>
        /// <param name="propertyName">property name</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied first so that an unsubscribe after the null check cannot cause
            // a null call.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

    }
}
