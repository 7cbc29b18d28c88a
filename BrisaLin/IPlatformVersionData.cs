/*
 * The default PDL and the supported PDLs for one driver platform version.
 */
using System.Collections.Generic;
using PrileRen.Enums;

namespace BrisaLin
{
    public interface IPlatformVersionData
    {
        PDL DefaultPDL { get; }
        List<PDL> SupportedPDLs { get; }

    }
}
