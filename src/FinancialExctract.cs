/*
 * Reads one worksheet of a configured Excel workbook into a string DataTable, checks it, and turns
 * each row into a Financial record grouped by company VAT, then hands the groups to
 * FinancialLoader for saving. ExcelDataAccess is the entry point. It loads the sheet, and
 * CreateCompaniesFinancialWithExtractedData then drops blank rows, resolves the companies by VAT
 * (an unknown VAT throws), and runs the mandatory-field and existing-financial checks. Rows are
 * converted only when both checks pass. Otherwise nothing is grouped and the save is skipped with
 * a message. Progress and each rejected row are written to the supplied TextWriter.
 */
using Aspose.Cells;
using AlneDex.Entities.Community.Companies;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using System.Transactions;
using System.Data;
using System.Globalization;

namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    public class FinancialExctract
    {
        /// <summary>
        /// Column headers read from each row. They must match the header text in the sheet's first
        /// row, which becomes the DataTable column names, or the row indexer throws.
        /// </summary>
        private const string FISCAL_YEAR = "Fiscal Year";
        private const string REVENUE = "Revenue";
        private const string EBITDA = "EBITDA";
        private const string COMPANY_VAT = "Company Fiscal Id";

        public void ExcelDataAccess(TextWriter tw, string sheetName)
        {

            tw.WriteLine(string.Format("Loading the data from {0}", sheetName));
            DataTable dtExtracted = LoadFromExcelFile(tw, sheetName);
            tw.WriteLine(string.Format("Creating Financial Objects ", sheetName));
            CreateCompaniesFinancialWithExtractedData(dtExtracted, tw);

        }

        private DataTable LoadFromExcelFile(TextWriter tw, string sheetName)
        {

            // Path.Combine adds the separator when ExcelFilePath has none.
            string excelFilePath = Path.Combine(ConfigurationManager.AppSettings["ExcelFilePath"], ConfigurationManager.AppSettings["ExcelFileName"]);
            tw.WriteLine(string.Format("Loading the data from {0}", excelFilePath));

            // The whole used range is exported from the first cell through MaxRow and MaxColumn,
            // which are zero-based, hence the +1. The first row becomes column names, so a sheet
            // with 10 used rows gives 9 data rows, all as strings.
            Workbook wb = new Workbook(excelFilePath);
            // access  worksheets  by  name
            Worksheet worksheetExtracted = wb.Worksheets[sheetName];

            //Copying the data from Excel to DataTable

            DataTable dt = worksheetExtracted.Cells.ExportDataTableAsString(0, 0, worksheetExtracted.Cells.MaxRow + 1, worksheetExtracted.Cells.MaxColumn + 1, true);
            dt.AcceptChanges();

            return dt;
        }

        private void CreateCompaniesFinancialWithExtractedData(DataTable dtExtracted, TextWriter tw)
        {
            //Clean the empty rows
            dtExtracted = RemoveEmptyData(dtExtracted);

            // Groups converted rows by the matched company's VAT. Each key holds one Financial per
            // accepted row for that company.
            Dictionary<string, EntityList<Financial>> FinancialList = new Dictionary<string, EntityList<Financial>>();

            tw.WriteLine("Get Companies information to add financial information ");
            // Runs before the field checks and throws when any VAT in the sheet has no company,
            // which ends the whole load.
            EntityList<Company> companiesInfo = GetCompaniesInfo(dtExtracted, tw);


            // Returns true when any row is missing a value or has an unparsable one, so one bad
            // row blocks every row. FinancialList then stays empty and the final message reports
            // inconsistent data.
            if (VerifyMandatoryFields(dtExtracted, tw))
            {
                tw.WriteLine("Please verify mandatory data");
            }
            else if (VerifyIfCompanyHasFinancialRecords(companiesInfo, tw))
            {
                // Reached when any matched company already has Financial records. No row is
                // converted, so this load never adds to a company's existing financial data.
                tw.WriteLine("Companies found with financial data inserted");
            }
            else
            {
                foreach (DataRow item in dtExtracted.Rows)
                {

                    Financial objFinancial = new Financial();

                    // Fiscal Year already passed int.TryParse in VerifyMandatoryFields, so
                    // Convert.ToInt32 gets a parsable string such as "2021".
                    if(item[FISCAL_YEAR] != DBNull.Value && !string.IsNullOrEmpty(item[FISCAL_YEAR].ToString().Trim()))
                        objFinancial.FiscalYear = Convert.ToInt32(item[FISCAL_YEAR]);

                    // Revenue is kept as trimmed text and is not parsed.
                    if (item[REVENUE] != DBNull.Value && !string.IsNullOrEmpty(item[REVENUE].ToString().Trim()))
                        objFinancial.RevenueChange = item[REVENUE].ToString().Trim();

                    // Uses the same styles and current culture as the validation. Under an en-US
                    // culture, "1,250.50" becomes 1250.50m.
                    if (item[EBITDA] != DBNull.Value && !string.IsNullOrEmpty(item[EBITDA].ToString().Trim()))
                        objFinancial.EBITDA = decimal.Parse(item[EBITDA].ToString().Trim(), NumberStyles.Float | NumberStyles.AllowThousands);

                    if (item[COMPANY_VAT] != DBNull.Value && !string.IsNullOrEmpty(item[COMPANY_VAT].ToString().Trim()))
                    {
                        string companyVAT = item[COMPANY_VAT].ToString().Trim();

                        // An exact, case-sensitive match of the trimmed cell against Company.VAT.
                        // It gives null when nothing matches, which leaves the row unsaved below.
                        objFinancial.CompanyFinancialRecords = companiesInfo.AsParallel().WithExecutionMode(ParallelExecutionMode.ForceParallelism).FirstOrDefault(c => c.VAT.Equals(companyVAT));
                    }

                    // A row is grouped only if it has revenue text and a matched company. Any
                    // other row is logged and skipped.
                    if (!string.IsNullOrEmpty(objFinancial.RevenueChange) && objFinancial.CompanyFinancialRecords != null)
                    {
                        if (FinancialList.ContainsKey(objFinancial.CompanyFinancialRecords.VAT))
                            FinancialList[objFinancial.CompanyFinancialRecords.VAT].Add(objFinancial);
                        else
                        {
                            // The first row seen for a VAT creates that company's list.
                            FinancialList.Add(objFinancial.CompanyFinancialRecords.VAT, new EntityList<Financial>());
                            FinancialList[objFinancial.CompanyFinancialRecords.VAT].Add(objFinancial);
                        }
                    }
                    else
                    {
                        // The number is the zero-based position in the blank-stripped table, so
                        // the first data row under the header shows as 0.
                        tw.WriteLine(string.Format("The Financial Data Present in Row  N? ({0}) will not be saved", dtExtracted.Rows.IndexOf(item).ToString()));
                    }

                }
            }

            // Reached on every path, including failed checks, where the empty dictionary leads to
            // the message below instead of a save.
            if (FinancialList.Count > 0)
                FinancialLoader.SaveExtractedFinancialDataFromExcel(tw, FinancialList);
            else
                tw.WriteLine("Inconsistent data found while trying to save financial data" + Environment.NewLine);

        }


        /// <summary>
        /// Scans every row without stopping at the first problem, so each bad cell is logged. VAT,
        /// Fiscal Year, Revenue and EBITDA must be non-blank. Fiscal Year must also parse as int
        /// and EBITDA as decimal. Returns true if any row fails.
        /// </summary>
        private bool VerifyMandatoryFields(DataTable dt, TextWriter tw)
        {

            tw.WriteLine("Verifying Mandatory Fields in Financial Sheet");

            bool missingData = false;
            bool missingRevenue = false;
            bool missingEbitda = false;
            bool missingVAT = false;

            int intValue = 0;
            decimal decimalValue = 0;

            foreach (DataRow item in dt.Rows)
            {

                if (item[COMPANY_VAT] == DBNull.Value || string.IsNullOrEmpty(item[COMPANY_VAT].ToString().Trim()))
                {
                    missingVAT = true;
                    tw.WriteLine("Missing data in mandatory field at row {0}", dt.Rows.IndexOf(item).ToString());
                }

                if (item[FISCAL_YEAR] == DBNull.Value || string.IsNullOrEmpty(item[FISCAL_YEAR].ToString().Trim()))
                {
                    missingData = true;
                    tw.WriteLine("Missing data in mandatory field at row {0}", dt.Rows.IndexOf(item).ToString());
                }
                else if (item[FISCAL_YEAR] != DBNull.Value && !int.TryParse(item[FISCAL_YEAR].ToString().Trim(), out intValue))
                {
                    // A non-integer year such as "2021.5" or "FY21" ends up here.
                    missingData = true;
                    tw.WriteLine(string.Format("Invalid data in mandatory field {0} at row {1}", FISCAL_YEAR, dt.Rows.IndexOf(item).ToString()));
                }





                if (item[REVENUE] == DBNull.Value || string.IsNullOrEmpty(item[REVENUE].ToString().Trim()))
                {
                    missingRevenue = true;
                    tw.WriteLine("Missing data in mandatory field at row {0}", dt.Rows.IndexOf(item).ToString());
                }

                if (item[EBITDA] == DBNull.Value || string.IsNullOrEmpty(item[EBITDA].ToString().Trim()))
                {
                    missingEbitda = true;
                    tw.WriteLine("Missing data in mandatory field at row {0}", dt.Rows.IndexOf(item).ToString());
                }
                else if (item[EBITDA] != DBNull.Value && !decimal.TryParse(item[EBITDA].ToString().Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out decimalValue))
                {
                    // Checked with the same styles and culture as the conversion step, so any
                    // value accepted here also parses there.
                    missingEbitda = true;
                    tw.WriteLine(string.Format("Invalid data in mandatory field {0} at row {1}", EBITDA, dt.Rows.IndexOf(item).ToString()));
                }

            }

            if (missingVAT || missingData || missingRevenue || missingEbitda)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Reports whether any non-null, non-empty VAT appears in more than one row, without
        /// trimming. For VATs A, B, A it logs and returns true.
        /// </summary>
        private bool VerifyDuplicateData(DataTable dtExtracted, TextWriter tw)
        {

            var tempList = dtExtracted.AsEnumerable().Select(dr => dr.Field<string>(COMPANY_VAT)).ToList();
            tempList = tempList.Where(x => x != null && x != string.Empty).ToList();

            if (tempList.Count != tempList.Distinct().Count())
            {
                tw.WriteLine("Exists duplicated data in the Excel File");
                return true;
            }
            return false;
        }

        private bool IsNullDouble(double? value)
        {
            if (value.HasValue)
                return true;
            return false;
        }

        private bool IsNullInt(int? value)
        {
            if (value.HasValue)
                return true;
            return false;
        }

        /// <summary>
        /// Collects each non-blank, trimmed VAT, loads those companies, and throws on the first VAT
        /// with no matching company. A VAT listed twice is checked twice. The result is a second
        /// query for the same list.
        /// </summary>
        private EntityList<Company> GetCompaniesInfo(DataTable dtExtracted, TextWriter tw)
        {
            tw.WriteLine("Loading companies to add financial data ");
            StringListDataRecord vatList = new StringListDataRecord();
            foreach (DataRow item in dtExtracted.Rows)
            {
                if (item[COMPANY_VAT] != DBNull.Value && !string.IsNullOrEmpty(item[COMPANY_VAT].ToString().Trim()))
                    vatList.Add(item[COMPANY_VAT].ToString().Trim());
            }

            EntityList<Company> companyList = Company.Repository.GetCompaniesByVATList(vatList);

            foreach (string vat in vatList)
            {
                Company c = companyList.AsParallel().WithExecutionMode(ParallelExecutionMode.ForceParallelism).FirstOrDefault(x => x.VAT.Equals(vat));
                if (c == null) throw new Exception(string.Format("Company with VAT {0} does not exist.", vat));
            }

            return Company.Repository.GetCompaniesByVATList(vatList);
        }

        /// <summary>
        /// Checks every company rather than stopping at the first match, logging each one that
        /// already has Financial records by commercial name. Returns true if any has records.
        /// </summary>
        private bool VerifyIfCompanyHasFinancialRecords(EntityList<Company> companyList, TextWriter tw)
        {
            bool verify = false;

            foreach (Company c in companyList)
            {
                EntityList<Financial> fList = Financial.Repository.ByCompanyFinancialRecords(c.Id);
                if (fList.Count > 0)
                {
                    verify = true;
                    tw.WriteLine(string.Format(@"The company with commercial name {0} already has financial data", c.CommercialName));
                }
            }

            return verify;
        }

        /// <summary>
        /// Drops rows whose cells are all DBNull or whitespace. The cast to string relies on
        /// ExportDataTableAsString having made every non-null cell a string.
        /// </summary>
        private DataTable RemoveEmptyData(DataTable dt)
        {
            // An empty table is returned as it is.
            if (dt.Rows.Count == 0) return dt;

            DataTable cleanDT = new DataTable();

            var cleanRow =
                from row in dt.AsEnumerable()
                where !row.ItemArray.All(field => field is System.DBNull || string.Compare((field as string).Trim(), string.Empty) == 0)
                select row;

            // CopyToDataTable throws on an empty sequence. When every row is blank, the schema is
            // cloned instead, which keeps the columns that later lookups need.
            if (cleanRow.Count() > 0)
                cleanDT = cleanRow.CopyToDataTable();
            else
                cleanDT = dt.Clone();

            return cleanDT;
        }
    }
}
