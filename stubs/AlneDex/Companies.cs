// Stand-in for the platform entities (AlneDex.Entities.Community): companies, their marketplace
// configurations, financial records, profiles and contacts, over the JSON store.
using System;
using System.Linq;
using AlneDex.Entities.Community.Common;
using AlneDex.Entities.Community.Users;
using AlneDex.ReferenceData.Entities.Client;
using AlneDex.ReferenceData.Entities.Client.Reference;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Data;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Community.Companies
{
    public class CompanyGenerated : BaseEntity
    {
        public static readonly CompanyRepository Repository = new CompanyRepository();
    }

    public class Company : CompanyGenerated
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string CommercialName { get; set; }
        public string VAT { get; set; }
        public WantToDOEnum? WantToDO { get; set; }
        public bool IsActive { get; set; }
        public bool IsAccredited { get; set; }
        public bool IndependentWorker { get; set; }
        public bool AllowFenlalioConnect { get; set; }
        public bool TeamsLimitedUsersAccess { get; set; }
        public bool IsBuyer { get; set; }
        public bool IsSupplier { get; set; }
        public string DefaultMarketplaceConfiguration { get; set; }
        public User PrimaryContact { get; set; }
        public Contact Contact { get; set; }
    }

    /// <summary>
    /// VAT matches ignore case, as the platform database's collation does.
    /// </summary>
    public class CompanyRepository : BaseRepository<Company>
    {
        public int? GetCompanyIdByCode(string code)
        {
            return GetCompanyByCode(code)?.Id;
        }

        public Company GetCompanyByCode(string code)
        {
            return Where(c => c.Code == code).FirstOrDefault();
        }

        public EntityList<Company> GetCompanyByVAT(string vat, string exceptCompanyCode = null)
        {
            return Where(c => string.Equals(c.VAT, vat, StringComparison.OrdinalIgnoreCase) && c.Code != exceptCompanyCode);
        }

        /// <summary>
        /// Active companies only.
        /// </summary>
        public EntityList<Company> GetCompaniesByVATList(StringListDataRecord vatList)
        {
            return Where(c => c.IsActive && vatList.Any(v => string.Equals(c.VAT, v, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class CompanyMarketplaceConfigurations : BaseEntity
    {
        public static readonly CompanyMarketplaceConfigurationsRepository Repository = new CompanyMarketplaceConfigurationsRepository();

        /// <summary>
        /// The company's code.
        /// </summary>
        public string Company { get; set; }
        public string Portal { get; set; }
        public string MarketplaceConfiguration { get; set; }
    }

    public class CompanyMarketplaceConfigurationsRepository : BaseRepository<CompanyMarketplaceConfigurations>
    {
        public EntityList<CompanyMarketplaceConfigurations> CompanyGetMarketplaceConfigurationByCompanyCode(string code)
        {
            return Where(c => c.Company == code);
        }
    }

    public class Financial : BaseEntity
    {
        public static readonly FinancialRepository Repository = new FinancialRepository();

        public int FiscalYear { get; set; }
        public string RevenueChange { get; set; }
        public decimal EBITDA { get; set; }
        public Company CompanyFinancialRecords { get; set; }
    }

    public class FinancialRepository : BaseRepository<Financial>
    {
        public EntityList<Financial> ByCompanyFinancialRecords(int companyId)
        {
            return Where(f => f.CompanyFinancialRecords != null && f.CompanyFinancialRecords.Id == companyId);
        }
    }
}

namespace AlneDex.Entities.Community.Directory
{
    using AlneDex.Entities.Community.Companies;

    public class CompanyProfile : BaseEntity
    {
        public static readonly CompanyProfileRepository Repository = new CompanyProfileRepository();

        public Company Owner { get; set; }
        public Financial SelectedFiscalYear { get; set; }
    }

    public class CompanyProfileRepository : BaseRepository<CompanyProfile>
    {
        public EntityList<CompanyProfile> GetByOwner(int companyId)
        {
            return Where(p => p.Owner != null && p.Owner.Id == companyId);
        }
    }
}

namespace AlneDex.Entities.Community.Common
{
    /// <summary>
    /// Kept inside the company or user that holds it; it gets its own Id when that holder is first
    /// saved.
    /// </summary>
    public class Contact : BaseEntity
    {
        public static readonly ContactRepository Repository = new ContactRepository();

        public string PhoneNumber { get; set; }
        public string EmailAddress { get; set; }
        public string StreetAddress { get; set; }
        public string ZipCode { get; set; }
        public string State { get; set; }
        public string Province { get; set; }
        public string SecuritySMSNumber { get; set; }
        public string CountryCode { get; set; }
        public LocationRefData SelectedLocation { get; set; }
        public string SelectedLocationCode { get; set; }
        public string SelectedLocationNorm { get; set; }
        public string SelectedLocationVersion { get; set; }
    }

    public class ContactRepository
    {
        /// <summary>
        /// Replaces the contact in the company or user that holds it.
        /// </summary>
        public void Save(Contact contact)
        {
            Store.SavePart(contact, "Contact", typeof(Companies.Company).Name, typeof(User).Name);
        }
    }
}
