using System;

namespace Velocity.Services
{
    /// <summary>
    /// Host and location details attached to a run. Every field is optional.
    /// </summary>
    public sealed class RunContext
    {
        public string HostName { get; init; }
        public string OsUser { get; init; }
        public string LocalIp { get; init; }
        public string PublicIp { get; init; }
        public string SiteLabel { get; init; }

        public double? SiteLat { get; init; }
        public double? SiteLon { get; init; }
        public string GeoCity { get; init; }
        public string CoordOrigin { get; init; }

        public double? ObservedLat { get; init; }
        public double? ObservedLon { get; init; }

        /// <summary>
        /// "declared" needs both coordinates and origin "manual", with "+ip" added when a city or
        /// public IP is known. Coordinates not marked manual are reported as "ip-lookup".
        /// </summary>
        public string GeoSource
        {
            get
            {
                bool declared = SiteLat != null && SiteLon != null;
                bool manual = string.Equals(CoordOrigin, "manual", StringComparison.OrdinalIgnoreCase);
                bool ip = !string.IsNullOrWhiteSpace(GeoCity) || !string.IsNullOrWhiteSpace(PublicIp);
                if (declared && manual)
                    return ip ? "declared+ip" : "declared";
                if (declared || ip)
                    return "ip-lookup";
                return "unavailable";
            }
        }

        /// <summary>
        /// Shared instance with every field unset. Its GeoSource is "unavailable".
        /// </summary>
        public static readonly RunContext Empty = new RunContext();
    }
}
