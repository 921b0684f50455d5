// Stand-in for the platform's reference data (AlneDex.ReferenceData): locations and categories,
// read from ReferenceData.json beside the program.
using System.Collections.Generic;
using System.Linq;
using Fenlalio.CommonLibrary.Caching;
using Fenlalio.ReferenceData.Entities.Core;

namespace AlneDex.ReferenceData.Entities.Client
{
    /// <summary>
    /// A country (norm ISO3166) or a region (norm NUTS).
    /// </summary>
    public class LocationRefData
    {
        public string Code { get; set; }
        public string Norm { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
    }
}

namespace AlneDex.ReferenceData.Entities.Client.Reference
{
    public enum WantToDOEnum
    {
        Buyer,
        Supplier,
        BuyerSupplier,
    }
}

namespace AlneDex.ReferenceData.Entities.Client.Helpers
{
    public class LocationRefDataCache
    {
        public static readonly LocationRefDataCache Instance = new LocationRefDataCache();

        private readonly List<LocationRefData> locations = ReferenceDataFile.Read<LocationRefData>("Locations");

        /// <summary>
        /// The country with that code; null when unknown.
        /// </summary>
        public LocationRefData GetByCountryCode(string code)
        {
            return locations.FirstOrDefault(l => l.Norm == "ISO3166" && l.Code == code);
        }

        /// <summary>
        /// The location with that code, such as a NUTS region; null when unknown.
        /// </summary>
        public LocationRefData Get(string code)
        {
            return locations.FirstOrDefault(l => l.Code == code);
        }
    }

    public class CategoryRefDataCache
    {
        public static readonly CategoryRefDataCache Instance = new CategoryRefDataCache();

        private readonly List<CategoryRefData> categories = ReferenceDataFile.Read<CategoryRefData>("Categories");

        /// <summary>
        /// The newest version of that code in that norm; null when unknown.
        /// </summary>
        public CategoryRefData GetCurrentCatalogVersion(string code, string norm)
        {
            return categories.Where(c => c.Code == code && c.Norm == norm)
                .OrderByDescending(c => c.Version.Length).ThenByDescending(c => c.Version, System.StringComparer.Ordinal).FirstOrDefault();
        }
    }
}
