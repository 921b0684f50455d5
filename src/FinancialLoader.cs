/*
 * Saves grouped Financial records inside one business transaction and one ambient
 * TransactionScope, then points each company's profile at its latest fiscal year. For each VAT
 * key, records are saved in list order while the one with the highest FiscalYear is tracked. That
 * company's profile is then fetched or created and saved with this record as the selected year.
 * Complete is called only after every group is done, so an exception in any save leaves the scope
 * uncompleted and its work is rolled back on dispose.
 */
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Directory;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Transactions;
using System.Collections.Generic;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    public class FinancialLoader
    {

        public static void SaveExtractedFinancialDataFromExcel(TextWriter tw, Dictionary<string, EntityList<Financial>> financialList)
        {
            // The extract class's full type name serves as the transaction's execution token.
            string ExecutionToken = typeof(FinancialExctract).FullName;
            ApplicationInfo ai = new ApplicationInfo
            {
                ClientApplicationName = CommonSettings.ApplicationName,
                ClientApplicationDateTime = DateTime.Now
            };
            SessionInfo si = new SessionInfo
            {
                ResponsibleUser = "Fenlalio",
                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                CultureCode = CultureInfo.CurrentCulture.Name
            };
            ProcessInfo pi = new ProcessInfo();

            using (BusinessTransaction bt = new BusinessTransaction(ExecutionToken, ai, si, pi, false))
            {
                // Required joins an ambient transaction if one exists and otherwise starts a new
                // one.
                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required,
                            BaseEntity.DefaultTransactionOptions))
                {
                    // Save the financialList

                    foreach (string vat in financialList.Keys)
                    {
                        // The strict greater-than keeps the first of equal years. For years 2019,
                        // 2021, 2021, the first 2021 record is selected.
                        Financial latestFiscalYear = null;
                        foreach (Financial financial in financialList[vat])
                        {
                            Financial.Repository.Save(financial);
                            if (latestFiscalYear == null)
                            {
                                latestFiscalYear = financial;
                            }
                            else if (financial.FiscalYear > latestFiscalYear.FiscalYear)
                            {
                                latestFiscalYear = financial;
                            }
                        }

                        // Every list has at least one record, so latestFiscalYear is set here; a
                        // company without a profile gets a new one.
                        CompanyProfile p = CompanyProfile.Repository.GetByOwner(latestFiscalYear.CompanyFinancialRecords.Id).FirstOrDefault() ?? new CompanyProfile();
                        // Owner is also set on an existing profile, which ties a newly created
                        // profile to the company.
                        p.Owner = latestFiscalYear.CompanyFinancialRecords;
                        p.SelectedFiscalYear = latestFiscalYear;
                        CompanyProfile.Repository.Save(p);
                    }


                    transactionScope.Complete();

                }
            }
        }

    }
}
