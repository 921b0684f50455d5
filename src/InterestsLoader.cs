/*
 * Reads one worksheet of an Excel workbook named in app settings and turns each run of consecutive
 * rows that share a company fiscal id into one saved Interest owned by that company. Process
 * drives the loop. LoadIndexes first locates the header columns and claims the two columns to
 * their right for status and error text. Each group is then checked by IsDataToImportValid and
 * LoadCategories before it is saved. Category lookups are cached across groups in the two category
 * collections, so a code already resolved or rejected is not looked up again. Each group's rows
 * are stamped SUCCESS or ERROR in the sheet, and a timestamped copy of the workbook is saved at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Transactions;
using Aspose.Cells;
using System.Configuration;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Interests;
using AlneDex.Entities.Community.Users;
using AlneDex.ReferenceData.Entities.Client.Helpers;
using Fenlalio.ReferenceData.Entities.Core;

namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    public class InterestsLoader
    {
        /// <summary>
        /// Header texts that LoadIndexes searches for in the sheet; if any one is missing, the
        /// whole load stops.
        /// </summary>
        private const string REFERENCE = "Reference";
        private const string TITLE = "Title";
        private const string CATEGORY_CODE = "Category Code";
        private const string SCOPE = "Scope";
        private const string COMPANY_VAT = "Company Fiscal Id";

        /// <summary>
        /// Column positions set by LoadIndexes, -1 until it has run. IDX_IMPORTED and
        /// IDX_ERROR_MESSAGE are not headers but the first two columns to the right of the last
        /// header.
        /// </summary>
        private int IDX_REFERENCE = -1;
        private int IDX_TITLE = -1;
        private int IDX_CATEGORY_CODE = -1;
        private int IDX_SCOPE = -1;
        private int IDX_COMPANY_VAT = -1;
        private int IDX_IMPORTED = -1;
        private int IDX_ERROR_MESSAGE = -1;
        /// <summary>
        /// Right-most column index in use. After LoadIndexes it equals IDX_ERROR_MESSAGE, so a row
        /// array of highestColumn + 1 cells also holds the status and error cells.
        /// </summary>
        private int highestColumn;
        /// <summary>
        /// Cache of resolved categories, keyed by the code exactly as written in the sheet.
        /// </summary>
        Dictionary<string, InterestCategoryRefData> listOfCategories = new Dictionary<string, InterestCategoryRefData>();
        /// <summary>
        /// Codes for which the reference lookup returned nothing, so later rows with the same code
        /// fail without another lookup.
        /// </summary>
        List<string> listOfInvalidCategories = new List<string>();
        /// <summary>
        /// Loads the worksheet named sheetName and writes progress and every error message to tw.
        /// Data rows are read from index 1 onward.
        /// </summary>
        public void Process(TextWriter tw, string sheetName)
        {
            DateTime startTime = DateTime.Now;
            tw.WriteLine("#Processing Interests...");

            // Path.Combine adds the separator when ExcelFilePath has none.
            string path = Path.Combine(ConfigurationManager.AppSettings["ExcelFilePath"], ConfigurationManager.AppSettings["ExcelFileName"]);
            // The file path comes from the ExcelFilePath and ExcelFileName settings, and the
            // worksheet is looked up by name.
            Workbook book = new Workbook(path);
            Worksheet workSheet = book.Worksheets[sheetName];

            // Runs outside the try, so a missing header throws before any row is read and no copy
            // of the workbook is saved.
            LoadIndexes(workSheet);

            // Holds the current group of rows; the per-row catch uses it to mark that group as
            // ERROR.
            List<int> rows = new List<int>();
            try
            {
                // MaxRow is the index of the last row that has a cell, so the + 1 makes that row
                // inclusive.
                for (int row = 1; row < workSheet.Cells.MaxRow + 1; row++)
                {
                    try
                    {
                        string[] data = new string[highestColumn + 1];
                        bool isEmpty = true;
                        // Reset here so that an exception thrown while a row is still being read,
                        // before any group exists, is only logged and marks no cell.
                        rows = new List<int>();
                        List<InterestCategoryRefData> categories;

                        // Reads every column up to IDX_ERROR_MESSAGE, so data also carries any
                        // status written by an earlier run.
                        for (int col = 0; col < data.Length; col++)
                        {
                            Cell cell = workSheet.Cells[row, col];
                            string value = cell.Value != null ? cell.Value.ToString() : null;
                            if (!string.IsNullOrEmpty(value))
                            {
                                isEmpty = false;
                            }
                            data[col] = value;
                        }

                        // Rows in which every cell is empty are skipped and get no mark.
                        if (!isEmpty)
                        {
                            // A first row that already reads SUCCESS is skipped on its own, and
                            // the next row then starts a new group.
                            if (!string.IsNullOrEmpty(data[IDX_IMPORTED]) && (data[IDX_IMPORTED] == "SUCCESS"))
                            {
                                continue;
                            }
                            // Following rows with the same fiscal id text join this group, and row
                            // jumps to the group's last row so the for increment lands just after
                            // it. Example: at row 3, with rows 4 and 5 sharing its id, rows
                            // becomes [3, 4, 5], row becomes 5 and the next pass reads row 6.
                            rows = GetGroupRows(workSheet, row, data[IDX_COMPANY_VAT]);
                            row = rows.Last();
                            InterestScopeEnum scope;
                            Company company;
                            string errorMessage;
                            // Reference, title, scope and fiscal id come only from the group's
                            // first row; the other rows contribute only their category codes.
                            if (!IsDataToImportValid(data, rows.First(), out scope, out company, out errorMessage))
                            {
                                WriteErrorExcel(tw, workSheet, rows, errorMessage);
                                continue;
                            }

                            string categoryErrorMessage;
                            // One bad category code anywhere in the group fails the whole group
                            // with that row's message.
                            if (!LoadCategories(rows, workSheet, out categories, out categoryErrorMessage))
                            {
                                WriteErrorExcel(tw, workSheet, rows, categoryErrorMessage);
                                continue;
                            }

                            Interest interest = new Interest();
                            interest.OwnerId = company.Id;
                            interest.Reference = data[IDX_REFERENCE];
                            interest.Title = data[IDX_TITLE];
                            interest.Scope = scope;
                            interest.ManuallyIntroducedCategories = new EntityList<InterestCategoryRefData>();
                            foreach (var category in categories)
                            {
                                interest.ManuallyIntroducedCategories.Add(category);
                            }

                            //CreatedById
                            if (company.PrimaryContact != null) interest.CreatedById = company.PrimaryContact.Id;
                            else
                            {
                                // When the company has no primary contact, the creator falls back
                                // to the user found by CommonSettings.SystemUserCode.
                                BusinessTransaction.PersistLog = false;
                                using (var bt = new BusinessTransaction(typeof(InterestsLoader).FullName, new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                                {
                                    var user = UserGenerated.Repository.GetUserIdByCode(CommonSettings.SystemUserCode);
                                    interest.CreatedById = user.Id;
                                }
                            }

                            // New interests are active, visible to all users and have all five By
                            // flags off.
                            interest.ActivationState = Fenlalio.CommonLibrary.Entities.Common.BaseStateEnum.Active;
                            interest.ByValue = false;
                            interest.ByMarket = false;
                            interest.ByBusinessProcess = false;
                            interest.ByArea = false;
                            interest.ByBuyer = false;
                            interest.AccessedByAllUsers = true;

                            // Save and the SUCCESS mark share one scope. If Save throws, Complete
                            // is never reached, the transaction is rolled back and the catch below
                            // marks the group ERROR instead.
                            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
                            {
                                BusinessTransaction.PersistLog = false;
                                using (var bt = new BusinessTransaction(typeof(InterestsLoader).FullName, new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                                {
                                    Interest.Repository.Save(interest);
                                }

                                WriteSuccessExcel(workSheet, rows);
                                transactionScope.Complete();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception from one group is written to the log and to that group's
                        // rows, and the loop then continues with the next row.
                        WriteErrorExcel(tw, workSheet, rows, e.GetAllMessagesAndStackTrace());
                    }
                }
            }
            catch (Exception e)
            {
                // Only exceptions that escape the per-row handling land here, and they end the
                // loop.
                tw.WriteLine(e.GetAllMessagesAndStackTrace());
            }
            finally
            {
                // Runs even after a fatal error, so partial results are kept. Example: a copy taken
                // at 14:05:09 on 3 May 2024 is named with "2024-05-03 14.05.09".
                book.Save(string.Format("{0}_{1}{2}", path, DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"), ".xlsx"));
            }

            // The elapsed time is printed as a TimeSpan.
            tw.WriteLine(string.Format("- Finished! ({0})", DateTime.Now.Subtract(startTime)));
        }

        /// <summary>
        /// Finds each of the five header texts anywhere in the used area, records its column and
        /// keeps the largest column in highestColumn. It then places IDX_IMPORTED and
        /// IDX_ERROR_MESSAGE in the next two columns. Example: headers in columns 0 to 4 give
        /// IDX_IMPORTED 5, IDX_ERROR_MESSAGE 6 and a highestColumn of 6.
        /// </summary>
        private void LoadIndexes(Worksheet workSheet)
        {
            CellArea cellArea = new CellArea
            {
                StartRow = 0,
                StartColumn = 0,
                EndRow = workSheet.Cells.MaxDataRow + 1,
                EndColumn = workSheet.Cells.MaxDataColumn + 1
            };

            Cell foundCell = workSheet.Cells.FindString(REFERENCE, null, cellArea, false);
            // The row check keeps only hits inside the searched area; no hit throws an
            // ArgumentException that names the missing header.
            if (foundCell != null && foundCell.Row < cellArea.EndRow)
            {
                IDX_REFERENCE = foundCell.Column;
                if (IDX_REFERENCE > highestColumn) highestColumn = IDX_REFERENCE;
            }
            else
            {
                throw new ArgumentException(string.Format("Column Not Found {0}", REFERENCE));
            }
            foundCell = workSheet.Cells.FindString(TITLE, null, cellArea, false);
            if (foundCell != null && foundCell.Row < cellArea.EndRow)
            {
                IDX_TITLE = foundCell.Column;
                if (IDX_TITLE > highestColumn) highestColumn = IDX_TITLE;
            }
            else
            {
                throw new ArgumentException(string.Format("Column Not Found {0}", TITLE));
            }
            foundCell = workSheet.Cells.FindString(CATEGORY_CODE, null, cellArea, false);
            if (foundCell != null && foundCell.Row < cellArea.EndRow)
            {
                IDX_CATEGORY_CODE = foundCell.Column;
                if (IDX_CATEGORY_CODE > highestColumn) highestColumn = IDX_CATEGORY_CODE;
            }
            else
            {
                throw new ArgumentException(string.Format("Column Not Found {0}", CATEGORY_CODE));
            }
            foundCell = workSheet.Cells.FindString(SCOPE, null, cellArea, false);
            if (foundCell != null && foundCell.Row < cellArea.EndRow)
            {
                IDX_SCOPE = foundCell.Column;
                if (IDX_SCOPE > highestColumn) highestColumn = IDX_SCOPE;
            }
            else
            {
                throw new ArgumentException(string.Format("Column Not Found {0}", SCOPE));
            }
            foundCell = workSheet.Cells.FindString(COMPANY_VAT, null, cellArea, false);
            if (foundCell != null && foundCell.Row < cellArea.EndRow)
            {
                IDX_COMPANY_VAT = foundCell.Column;
                if (IDX_COMPANY_VAT > highestColumn) highestColumn = IDX_COMPANY_VAT;
            }
            else
            {
                throw new ArgumentException(string.Format("Column Not Found {0}", COMPANY_VAT));
            }

            // A rerun on a saved copy finds the same headers and therefore the same two columns,
            // which is how the SUCCESS check in Process sees marks from earlier runs.
            highestColumn++;
            IDX_IMPORTED = highestColumn;
            highestColumn++;
            IDX_ERROR_MESSAGE = highestColumn;
        }

        /// <summary>
        /// Get rows to be processed by company tax
        /// </summary>
        /// <param name="workSheet">Worksheet</param>
        /// <param name="row">Current worksheet row</param>
        /// <param name="companyVat">Company fiscal id</param>
        /// <returns>List of indexes</returns>
        private List<int> GetGroupRows(Worksheet workSheet, int row, string companyVat)
        {
            List<int> rows = new List<int>();
            rows.Add(row);//add as first row by default

            bool isDifferentRow;
            int index = row;
            // Walks down from row while the fiscal id cell text equals companyVat, stopping at the
            // first different value or once past MaxDataRow; the starting row is always included.
            // The comparison is ordinal and exact, so a null companyVat also collects following
            // rows whose id cell is empty.
            do
            {
                index++;

                Cell columnCell = workSheet.Cells[index, IDX_COMPANY_VAT];
                string columnValue = columnCell.Value != null ? columnCell.Value.ToString() : null;

                isDifferentRow = (columnValue != companyVat) || index > workSheet.Cells.MaxDataRow;

                if (!isDifferentRow) //same company, add it to the group
                    rows.Add(index);
            }
            while (!isDifferentRow);

            return rows;
        }

        /// <summary>
        /// Checks the mandatory cells of one row and gathers every problem into errorMessage rather
        /// than stopping at the first. row is zero-based and is shown as row + 1 to match the
        /// sheet's own numbering. On success, scope is parsed and company is the single company
        /// found for the fiscal id.
        /// </summary>
        private bool IsDataToImportValid(string[] data, int row, out InterestScopeEnum scope, out Company company, out string errorMessage)
        {
            bool isValid = true;
            StringBuilder sb = new StringBuilder();
            errorMessage = null;
            company = null;
            scope = default(InterestScopeEnum);

            if (string.IsNullOrEmpty(data[IDX_REFERENCE]))
            {
                isValid = false;
                sb.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", REFERENCE, row + 1));
            }
            if (string.IsNullOrEmpty(data[IDX_TITLE]))
            {
                isValid = false;
                sb.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", TITLE, row + 1));
            }
            if (string.IsNullOrEmpty(data[IDX_CATEGORY_CODE]))
            {
                isValid = false;
                sb.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", CATEGORY_CODE, row + 1));
            }
            if (string.IsNullOrEmpty(data[IDX_SCOPE]))
            {
                isValid = false;
                sb.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", SCOPE, row + 1));
            }
            else if (!Enum.TryParse<InterestScopeEnum>(data[IDX_SCOPE], out scope))
            {
                isValid = false;
                sb.AppendLine(string.Format("Invalid {0} [{1}] at row {2}; ", SCOPE, data[IDX_SCOPE], row + 1));
            }
            if (string.IsNullOrEmpty(data[IDX_COMPANY_VAT]))
            {
                isValid = false;
                sb.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", COMPANY_VAT, row + 1));
            }
            else
            {
                EntityList<Company> companies = null;
                BusinessTransaction.PersistLog = false;
                using (var bt = new BusinessTransaction(typeof(InterestsLoader).FullName, new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                {
                    // Exactly one match is required; finding none or more than one both make the
                    // row invalid, each with its own message.
                    companies = Company.Repository.GetCompaniesByVATList(new StringListDataRecord { data[IDX_COMPANY_VAT] });
                }
                if (companies == null || companies.Count == 0)
                {
                    isValid = false;
                    sb.AppendLine(string.Format("The Company with {0} [{1}] does not exist or its not active at row {2}; ", COMPANY_VAT, data[IDX_COMPANY_VAT], row + 1));
                }
                else if (companies.Count > 1)
                {
                    isValid = false;
                    sb.AppendLine(string.Format("{0} [{1}] has more than one company at row {2}; ", COMPANY_VAT, data[IDX_COMPANY_VAT], row + 1));
                }
                else
                {
                    company = companies.First();
                }

            }

            // errorMessage stays null when the row is valid.
            if (!isValid) errorMessage = sb.ToString();
            return isValid;
        }

        /// <summary>
        /// Resolves each row's category code through LoadCategory and stops at the first failure. A
        /// category with the same code, norm and version as one already added is skipped, so two
        /// rows naming the same category add it only once.
        /// </summary>
        private bool LoadCategories(List<int> rows, Worksheet workSheet, out List<InterestCategoryRefData> categories, out string categoryErrorMessage)
        {
            categories = new List<InterestCategoryRefData>();
            categoryErrorMessage = null;

            string errorMessage = null;
            foreach (var row in rows)
            {
                Cell cell = workSheet.Cells[row, IDX_CATEGORY_CODE];
                string cellValue = cell.Value != null ? cell.Value.ToString() : null;
                InterestCategoryRefData category;

                if (!LoadCategory(cellValue, row, out category, out errorMessage))
                {
                    categoryErrorMessage = errorMessage;
                    return false;
                }
                else if (!categories.Exists(c => c.InterestCategoryCode == category.InterestCategoryCode && c.InterestCategoryNorm == category.InterestCategoryNorm && c.InterestCategoryVersion == category.InterestCategoryVersion))
                {
                    categories.Add(category);
                }
            }

            return true;
        }

        /// <summary>
        /// Turns one code into an InterestCategoryRefData. It checks the valid-code cache first,
        /// fails fast on a code already known to be invalid, and only otherwise calls
        /// GetByCategoryCode, whose result is cached either way. A cache hit returns a copy rather
        /// than the cached object itself.
        /// </summary>
        private bool LoadCategory(string categoryCode, int row, out InterestCategoryRefData category, out string errorMessage)
        {
            category = null;
            errorMessage = null;

            // An empty cell fails here as a missing category.
            if (string.IsNullOrEmpty(categoryCode))
            {
                errorMessage = string.Format("Mandatory [{0}] missing at row {1}; ", CATEGORY_CODE, row + 1);
                return false;
            }
            if (listOfCategories.ContainsKey(categoryCode))
            {
                var c = listOfCategories[categoryCode];
                category = new InterestCategoryRefData();
                category.InterestCategoryCode = c.InterestCategoryCode;
                category.InterestCategoryVersion = c.InterestCategoryVersion;
                category.InterestCategoryNorm = c.InterestCategoryNorm;
                category.InterestCategoryTypeCode = c.InterestCategoryTypeCode;
            }
            else
            {
                if (listOfInvalidCategories.Contains(categoryCode))
                {
                    errorMessage = string.Format("Invalid category [{0}] at row {1}; ", categoryCode, row + 1);
                    return false;
                }

                var categoryRefData = GetByCategoryCode(categoryCode);
                if (categoryRefData == null)
                {
                    errorMessage = string.Format("Invalid category [{0}] at row {1}; ", categoryCode, row + 1);
                    listOfInvalidCategories.Add(categoryCode);
                    return false;
                }

                category = new InterestCategoryRefData();
                category.InterestCategoryCode = categoryRefData.Code;
                category.InterestCategoryVersion = categoryRefData.Version;
                category.InterestCategoryNorm = categoryRefData.Norm;
                category.InterestCategoryTypeCode = categoryRefData.Norm;

                listOfCategories.Add(categoryCode, category);
            }

            return true;
        }

        /// <summary>
        /// Looks up the current catalog version of the code in the reference-data cache inside a
        /// system-user BusinessTransaction; LoadCategory treats a null result as an invalid code.
        /// </summary>
        public CategoryRefData GetByCategoryCode(string categoryCode)
        {
            CategoryRefData categoryDataRecord = null;

            using (var bt = new BusinessTransaction(typeof(InterestsLoader).FullName, new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
            {
                categoryDataRecord = CategoryRefDataCache.Instance.GetCurrentCatalogVersion(categoryCode, "VORCAT");
            }
            return categoryDataRecord;
        }

        /// <summary>
        /// Logs the message once, then writes ERROR and the message into the status and error cells
        /// of each row in the group. An empty list only logs.
        /// </summary>
        private void WriteErrorExcel(TextWriter tw, Worksheet workSheet, List<int> rowsIndex, string errorMessage)
        {
            tw.WriteLine(errorMessage);
            foreach (var rowIndex in rowsIndex)
            {
                workSheet.Cells[rowIndex, IDX_IMPORTED].Value = "ERROR";
                workSheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = errorMessage;
            }
        }

        /// <summary>
        /// Marks each row SUCCESS and overwrites the error cell with message, which is null by
        /// default, so text left by an earlier failed run is cleared.
        /// </summary>
        private void WriteSuccessExcel(Worksheet workSheet, List<int> rowsIndex, string message = null)
        {
            foreach (var rowIndex in rowsIndex)
            {
                workSheet.Cells[rowIndex, IDX_IMPORTED].Value = "SUCCESS";
                workSheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = message;
            }
        }
    }
}
