using System;

namespace Lorralor.Assemble.Model.Common
{
    /// <summary>
    /// A bidding zone of the ENTSO-E transparency platform, named by its EIC code.
    /// </summary>
    public class AreaItem
    {
        public string Domain;

        public AreaItem(string domain)
        {
            Domain = domain;
        }
    }

    /// <summary>
    /// The bidding zones whose day-ahead prices the EntsoE port can take.
    /// </summary>
    public static class EntsoeAreas
    {
        private static readonly AreaItem[] _areas = new AreaItem[]
        {
            new AreaItem("10YAT-APG------L1"), // AT
            new AreaItem("10Y1001A1001A82H"), // DE-LU
            new AreaItem("10YBE----------2"), // BE
            new AreaItem("10YNL----------L"), // NL
            new AreaItem("10YFR-RTE------C"), // FR
            new AreaItem("10YCH-SWISSGRIDZ"), // CH
            new AreaItem("10YCZ-CEPS-----N"), // CZ
            new AreaItem("10YPL-AREA-----S"), // PL
            new AreaItem("10YHU-MAVIR----U"), // HU
            new AreaItem("10YSI-ELES-----O"), // SI
            new AreaItem("10YSK-SEPS-----K"), // SK
            new AreaItem("10YHR-HEP------M"), // HR
            new AreaItem("10YES-REE------0"), // ES
            new AreaItem("10YPT-REN------W"), // PT
            new AreaItem("10YDK-1--------W"), // DK1
            new AreaItem("10YDK-2--------M"), // DK2
            new AreaItem("10YFI-1--------U"), // FI
            new AreaItem("10Y1001A1001A44P"), // SE1
            new AreaItem("10Y1001A1001A45N"), // SE2
            new AreaItem("10Y1001A1001A46L"), // SE3
            new AreaItem("10Y1001A1001A47J"), // SE4
            new AreaItem("10YNO-1--------2"), // NO1
            new AreaItem("10YNO-2--------T"), // NO2
            new AreaItem("10YNO-3--------J"), // NO3
            new AreaItem("10YNO-4--------9"), // NO4
            new AreaItem("10Y1001A1001A48H"), // NO5
            new AreaItem("10Y1001A1001A39I"), // EE
            new AreaItem("10YLV-1001A00074"), // LV
            new AreaItem("10YLT-1001A0008Q"), // LT
            new AreaItem("10YRO-TEL------P"), // RO
            new AreaItem("10YCA-BULGARIA-R"), // BG
            new AreaItem("10YGR-HTSO-----Y"), // GR
            new AreaItem("10YCS-SERBIATSOV"), // RS
        };

        /// <summary>
        /// The zone with this EIC code, or null for an unknown code.
        /// </summary>
        public static AreaItem GetAreaByDomain(string domain)
        {
            foreach (AreaItem area in _areas)
            {
                if (string.Equals(area.Domain, domain, StringComparison.OrdinalIgnoreCase)) return area;
            }
            return null;
        }
    }
}
