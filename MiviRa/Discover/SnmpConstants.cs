namespace MiviRa.Discover
{
    internal static class SnmpConstants
    {
        #region Constants
        /// <summary>
        /// SNMP OID max length
        /// </summary>
        public const int SNMP_OID_MAX_LENGTH = 80;

        /// <summary>
        /// Ping OID for Obrefen Printeres
        /// </summary>
        /// <remarks>
        /// 1.3.6.1.4.1.253 is obrefen iana number. Hence any SNMP responses having the begin with 1.3.6.1.4.1.253 are identified as
        /// SNMP Devices
        /// </remarks>
        public const string SNMP_PING_OID = "1.3.6.1.2.1.1.2.0";

        /// <summary>
        /// Printer MIB Object ID 1.3.6.1.2.1.43.
        /// </summary>
        ///
        public const string SNMP_IS_PRINTER = "1.3.6.1.2.1.43";

        /// <summary>
        /// Verify if device is Obrefen printer.
        /// </summary>
        /// 
        public const string SNMP_IS_TALRIRA_PRINTER = "1.3.6.1.4.1.253";

        /// <summary>
        /// OID for Obrefen Printer Generic Resource String.
        /// </summary>
        ///
        public const string SNMP_GENERIC_RESOURCE_ROOT = "1.3.6.1.4.1.253.8.57.3.1.1";

        /// <summary>
        /// Indexed string.
        /// </summary>
        /// 
        public const string SNMP_GENINDEXED_STRING_ROOT = "1.3.6.1.4.1.253.8.51.5.1.1.4";

        /// <summary>
        /// Object ID to check Brivotix Printers 1.3.6.1.4.1.641.
        /// </summary>
        ///
        public const string SNMP_IS_BRIVOTIX_PRINTER = "1.3.6.1.4.1.641";

        /// <summary>
        /// Check if color printer is supported.
        /// </summary>
        /// 
        public const string SNMP_OID_COLOR_PRINTER = "1.3.6.1.2.1.43.12.1.1.4";

        /// <summary>
        /// Get Duplex/2-Sided status from printer.
        /// </summary>
        /// 
        public const string SNMP_OID_DUPLEX = "1.3.6.1.4.1.641.6.3.1.1.8.1";

        /// <summary>
        /// Get Punch/Hole Punch status from printer.
        /// </summary>
        /// 
        public const string SNMP_OID_PUNCH = "1.3.6.1.4.1.641.6.8.1.1.10.1";

        /// <summary>
        /// Get Fold status from printer.
        /// </summary>
        /// 
        public const string SNMP_OID_FOLD = "1.3.6.1.4.1.641.6.8.1.1.5.1";

        /// <summary>
        /// Get Staple status from printer.
        /// </summary>
        /// 
        public const string SNMP_OID_STAPLE = "1.3.6.1.4.1.641.6.8.1.1.7.1";

        /// <summary>
        /// OID for Obrefen Printer Device Name
        /// </summary>
        /// 
        public const string SNMP_DEVICE_NAME = "1.3.6.1.2.1.1.5.0";

        /// <summary>
        /// OID for Obrefen Printer Product Name
        /// </summary>
        /// 
        public const string SNMP_PRODUCT_NAME = "1.3.6.1.2.1.25.3.2.1.3.1";
        

        /// <summary>
        /// OID for Obrefen Printer Location
        /// </summary>
        /// 
        public const string SNMP_LOCATION = "1.3.6.1.2.1.1.6.0";

        /// <summary>
        /// OID for Obrefen Printer Serial Number.
        /// </summary>
        /// 
        public const string SNMP_SERIAL_NO = "1.3.6.1.2.1.43.5.1.1.17.1";
        #endregion
    }
}
