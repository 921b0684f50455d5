/*
 * Reads company fiscal ids from a named sheet of the configured workbook, looks up the matching
 * companies, and gives each one without a marketplace configuration a new one built from the
 * PortalCode and DefaultMarketplaceConfiguration settings. Process drives a single chain of calls.
 * LoadFromExcelFile turns the sheet into a DataTable of strings. GetCompaniesToFixMkt collects the
 * distinct ids and fetches the companies. SaveCompaniesFromExcelInMarketplace builds the new
 * configurations and saves them in one repository call. Companies that already have a
 * configuration are only listed in the log, and all progress and error text goes to the TextWriter
 * passed to Process.
 */
using Aspose.Cells;
using AlneDex.Archive.Client;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Supplier;
using AlneDex.ReferenceData.Entities.Client;
using AlneDex.ReferenceData.Entities.Client.Reference;
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Transactions;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.ImportConfiguration.MetaModels;
using Fenlalio.ReferenceData.Entities;

namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    public class CompaniesFixMarketplaceLoader
    {
        /// <summary>
        /// Header text of the sheet column holding the fiscal id. The first sheet row becomes the
        /// DataTable column names, so the sheet needs a header cell with this text, or reading
        /// row[COMPANY_VAT] throws.
        /// </summary>
        private const string COMPANY_VAT = "Company Fiscal Id";

        public void Process(TextWriter tw, string sheetName)
        {
            // GetCompaniesToFixMkt also performs the save, so its returned list is not needed
            // here.
            var companiesToFix = LoadFromExcelFile(tw, sheetName);
            GetCompaniesToFixMkt(companiesToFix, tw);
        }

        private DataTable LoadFromExcelFile(TextWriter tw, string sheetName)
        {

            // Path.Combine adds the separator when ExcelFilePath has none.
            var excelPath = Path.Combine(ConfigurationManager.AppSettings["ExcelFilePath"], ConfigurationManager.AppSettings["ExcelFileName"]);
            //excel import
            var workbook = new Aspose.Cells.Workbook(excelPath);
            var worksheet = workbook.Worksheets[sheetName];
            // The last argument turns the first sheet row into column names, so data starts at the
            // second sheet row. MaxRow and MaxColumn are zero-based last indexes, hence the +1 to
            // get counts. Example: data in A1:D10 gives MaxRow 9 and MaxColumn 3, so 10 rows and 4
            // columns are read, leaving 9 data rows whose values all come back as text.
            DataTable companiesToFix = worksheet.Cells.ExportDataTableAsString(0, 0, worksheet.Cells.MaxRow + 1, worksheet.Cells.MaxColumn + 1, true);
            companiesToFix.AcceptChanges();

            tw.Write($"Closing the Excel sheet with name {sheetName}..." + Environment.NewLine);

            return companiesToFix;
        }

        private EntityList<Company> GetCompaniesToFixMkt(DataTable dt, TextWriter tw)
        {
            tw.WriteLine("Loading companies...");
            StringListDataRecord companies = new StringListDataRecord();

            foreach (DataRow row in dt.Rows)
            {
                // Rows whose fiscal id is null, empty or only whitespace are skipped.
                if (row[COMPANY_VAT] != DBNull.Value && !string.IsNullOrEmpty(row[COMPANY_VAT].ToString().Trim()) )
                {
                    // Ids are trimmed and lower-cased before both the duplicate check and the add,
                    // so " AB12 " and "ab12" count as one id. The check scans the whole list on
                    // every row.
                    if (!companies.Exists(x => x == row[COMPANY_VAT].ToString().ToLower().Trim()))
                    {
                        companies.Add(row[COMPANY_VAT].ToString().ToLower().Trim());
                    }
                }
            }
            // The lookup receives the normalized, lower-case ids.
            EntityList<Company> companiesToFix = Company.Repository.GetCompaniesByVATList(companies);

            if (companiesToFix.Count == 0)
            {
                // No match, which includes a sheet with no usable ids, stops the run before
                // anything is saved.
                throw new Exception("No data to import.");
            }

            tw.WriteLine("Companies to fix: " + companiesToFix.Count);
            SaveCompaniesFromExcelInMarketplace(tw, companiesToFix);

            return companiesToFix;
        }

        /// <summary>
        /// Public and callable on its own. With an empty input list no configuration is built, and
        /// Save is still called with the empty list.
        /// </summary>
        public void SaveCompaniesFromExcelInMarketplace(TextWriter tw, EntityList<Company> ListCompaniesToSave)
        {
            EntityList<CompanyMarketplaceConfigurations> listCompanyMarketplaceConfigurations = new EntityList<CompanyMarketplaceConfigurations>();
            if (ListCompaniesToSave.Count > 0)
            {
                EntityList<Company> companiesWithMarketplace = new EntityList<Company>();
                foreach (var company in ListCompaniesToSave)
                {
                    // The lookup runs once per company, by code. A null or empty result means the
                    // company has no marketplace configuration yet.
                    var companyMkt = CompanyMarketplaceConfigurations.Repository.CompanyGetMarketplaceConfigurationByCompanyCode(company.Code);
                    if (companyMkt == null || companyMkt.Count == 0)
                    {
                        CompanyMarketplaceConfigurations companyMarketplaceConfigurations =
                           new CompanyMarketplaceConfigurations();
                        companyMarketplaceConfigurations.Company = company.Code;
                        // Portal and configuration codes come from app settings, so every new
                        // record in one run gets the same pair.
                        companyMarketplaceConfigurations.Portal = ConfigurationManager.AppSettings["PortalCode"];
                        companyMarketplaceConfigurations.MarketplaceConfiguration = ConfigurationManager.AppSettings["DefaultMarketplaceConfiguration"];
                        listCompanyMarketplaceConfigurations.Add(companyMarketplaceConfigurations);
                    }
                    else
                    {
                        // Companies that already have a configuration are left untouched and are
                        // only reported by VAT below.
                        companiesWithMarketplace.Add(company);
                    }
                }

                if (companiesWithMarketplace.Count > 0)
                {
                    tw.WriteLine("Entities that already have marketplace:");
                    foreach (var company in companiesWithMarketplace)
                    {
                        tw.WriteLine(company.VAT.ToString());
                    }
                }
            }

            // The count is of every input company, including those that already had a
            // configuration and get nothing saved.
            tw.WriteLine("Begining to save {0} Companies...", ListCompaniesToSave.Count);

            // Name gives the short type name, without namespace, which labels the business
            // transaction.
            var entityFullName = typeof(Company).Name;
            ApplicationInfo applicationInformation = new ApplicationInfo
            {
                ClientApplicationName = CommonSettings.ApplicationName,
                ClientApplicationDateTime = DateTime.UtcNow
            };

            //Create the business transaction
            using (BusinessTransaction businessTransaction = new BusinessTransaction(entityFullName, applicationInformation,
                new SessionInfo()
                {
                    ResponsibleUser = "Fenlalio",
                    LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                    CultureCode = CultureInfo.CurrentCulture.Name
                }, new ProcessInfo(), false))
            {

                //Save the result
                try
                {
                    //Save the marketplace configurations
                    CompanyMarketplaceConfigurations.Repository.Save(listCompanyMarketplaceConfigurations);

                    // A save failure is written to the log and passed on to the caller.
                    tw.WriteLine("Companies saved successfully [MARKETPLACE]");
                }
                catch (Exception ex)
                {
                    tw.WriteLine(ex.ToString());
                    throw;
                }


            }
        }

    }
}
