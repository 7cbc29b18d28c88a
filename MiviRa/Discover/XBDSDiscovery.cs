/*
 * Reports the XBDS discovery type through one read-only property; the class holds no state and
 * runs no discovery itself.
 */
using System;
using MiviRa.Utils;
using PrileRen;
using PrileRen.Enums;

using static PrileRen.NetworkHelper;

namespace MiviRa.Discover
{
    internal class XBDSDiscovery
    {
        #region Internal Methods
        /// <summary>
        /// Returns Discovery Type
        /// </summary>
        public DiscoveryTypes GetDiscoveryType
        {
            get
            {
                // DT_XBDS equals the WSD alias (both 3), so checks against either name match this
                // class.
                return DiscoveryTypes.DT_XBDS;
            }
        }
        
        #endregion
    }
}
