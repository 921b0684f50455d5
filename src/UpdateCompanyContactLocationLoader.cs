/*
 * Updates each company's contact country and location from the "Companies" sheet of a configured
 * Excel workbook and writes an outcome back into each processed row. LoadIndexes must run first.
 * It finds the Code, CountryCode and NUTS header columns and adds two status columns after the
 * rightmost of them. The row loop and the Write*Excel helpers then reach those columns through the
 * shared index fields. Each qualifying row gets its own business transaction, and a failure is
 * recorded on its row without stopping the loop. The annotated workbook is saved under a
 * timestamped name in a finally block, so it is written even when the loop stops early.
 */
using Aspose.Cells;
using AlneDex.Entities.Community.Companies;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text;

namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    class UpdateCompanyContactLocationLoader
    {
        /// <summary>
        /// Column indexes are static, so every instance shares them and they hold whatever the last
        /// LoadIndexes call found; -1 means not located yet.
        /// </summary>
        private static int IDX_CODE = -1;
        private static int IDX_COUNTRYCODE = -1;
        private static int IDX_NUTS = -1;
        private static int IDX_IMPORTED = -1;
        private static int IDX_ERROR_MESSAGE = -1;

        private const String CODE = "Code";
        private const String COUNTRYCODE = "CountryCode";
        private const String NUTS = "NUTS";
        /// <summary>
        /// Starts at 0 for each instance. After LoadIndexes it equals IDX_ERROR_MESSAGE, so the row
        /// buffer in Process spans the header columns and both status columns.
        /// </summary>
        private int highestColumn;

        public void Process(TextWriter tw)
        {
            var start = DateTime.UtcNow;
            // Path.Combine adds the separator when ExcelFilePath has none.
            var fileName = Path.Combine(ConfigurationManager.AppSettings["ExcelFilePath"], ConfigurationManager.AppSettings["ExcelFileName"]);
            // A missing input file throws before any workbook is opened, so no output copy is
            // produced.
            if (!File.Exists(fileName))
                throw new FileNotFoundException("ExcelFilePath + ExcelFileName not found.");

            var workbook = new Workbook(fileName);
            var mainSheet = workbook.Worksheets["Companies"];

            // Called outside the try, so a missing header throws ArgumentException out of Process
            // and the finally block that saves the copy never runs.
            LoadIndexes(mainSheet);
            try
            {
                // Row 0 holds the headers; i runs from 1 through MaxRow inclusive.
                for (var i = 1; i < mainSheet.Cells.MaxRow + 1; i++)
                {
                    try
                    {
                        // The buffer includes the status columns, so a row whose only content is
                        // an earlier status still counts as non-empty, but it also needs the three
                        // key values below to be processed.
                        String[] cols = new String[highestColumn + 1];
                        var rowEmpty = true;
                        for (var x = 0; x < cols.Length; x++)
                        {
                            var mCell = mainSheet.Cells[i, x];
                            // Blank cells are stored as null, and both null and empty strings
                            // leave rowEmpty unchanged.
                            var value = mCell.Value != null ? mCell.Value.ToString() : null;
                            if (!String.IsNullOrEmpty(value))
                                rowEmpty = false;
                            cols[x] = value;
                        }
                        // A row missing any of the three key values is skipped and gets no status.
                        if (!rowEmpty && !String.IsNullOrEmpty(cols[IDX_CODE]) && !String.IsNullOrEmpty(cols[IDX_COUNTRYCODE]) && !String.IsNullOrEmpty(cols[IDX_NUTS]))
                        {
                            var operationName = "Migration.UpdateCompanyLocation";

                            var appInfo = new ApplicationInfo
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            };
                            using (var bt = new BusinessTransaction(operationName, appInfo, new SessionInfo
                            {
                                ResponsibleUser = CommonSettings.SystemUserCode,
                                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                CultureCode = CultureInfo.CurrentCulture.Name
                            }, new ProcessInfo()))
                            {
                                var company = Company.Repository.GetCompanyByCode(cols[IDX_CODE]);
                                if (company == null)
                                {
                                    // The row is marked ERROR and continue leaves the using block,
                                    // which disposes the transaction before the next row.
                                    WriteErrorExcel(tw, mainSheet, i, String.Format("Company with code {0} not found on line {1}.", cols[IDX_CODE], i + 1));
                                    continue;
                                }
                                // The country code is set here, but it is only stored by the Save
                                // call in the found-location branch below.
                                company.Contact.CountryCode = cols[IDX_COUNTRYCODE];
                                // The NUTS cell value is the lookup key in the location cache; a
                                // null result sends the row to the error branch.
                                var location = AlneDex.ReferenceData.Entities.Client.Helpers.LocationRefDataCache.Instance.Get(cols[IDX_NUTS]);
                                if (location != null)
                                {
                                    // Built before the assignments below so that OldValue shows
                                    // the location code the contact had before this row.
                                    var recordText = String.Format("LocationUpdate Company {1} | OldValue: {0} | NewValue: {2}"
                                                                                                                    , company.Contact.SelectedLocationCode
                                                                                                                    , company.Code
                                                                                                                    , location.Code);
                                    company.Contact.SelectedLocation = location;
                                    company.Contact.SelectedLocationCode = location.Code;
                                    company.Contact.SelectedLocationNorm = location.Norm;
                                    company.Contact.SelectedLocationVersion = location.Version;
                                    company.Contact.Province = (string)location.Description;
                                    // The contact is saved before the row is marked SUCCESS, so an
                                    // exception from Save leaves the row marked ERROR by the
                                    // per-row catch instead.
                                    AlneDex.Entities.Community.Common.Contact.Repository.Save(company.Contact);
                                    WriteSuccessExcel(mainSheet, i, null);
                                    bt.SetEventDescription(recordText);
                                }
                                else
                                {
                                    // The row number printed is the one Excel displays.
                                    WriteErrorExcel(tw, mainSheet, i, String.Format("#Name {0}... , #CompanyCode {1} , #NUTSCode {2} is not valid, please review line {3}", company.Name, company.Code, cols[IDX_NUTS], i + 1));
                                    // For an unknown NUTS code, the transaction's description is
                                    // set to the company code and its result is set to Error.
                                    bt.SetEventDescription(cols[IDX_CODE]);
                                    bt.SetEventResult(BTResultEnum.Error);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { WriteErrorExcel(tw, mainSheet, i, ex.GetAllMessagesAndStackTrace()); }

                }
            }
            catch (Exception ex)
            {
                // Only errors that escape the per-row handler end up here. In that case processing
                // stops and the finally block still saves the copy.
                tw.WriteLine(ex.GetAllMessagesAndStackTrace());
            }
            finally
            {
                // Saves a copy by appending an underscore, the local time and .xlsx to the full
                // input path. For example, Companies.xlsx becomes Companies.xlsx_yyyy-MM-dd
                // HH.mm.ss.xlsx, and the input file is not overwritten.
                workbook.Save(String.Format("{0}_{1}{2}", fileName, DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"), ".xlsx"));
            }
            // Prints the elapsed TimeSpan measured from start.
            tw.WriteLine(String.Format("- Finished! ({0})", DateTime.UtcNow.Subtract(start)));
        }

        /// <summary>
        /// Searches the used range, widened by one row and one column, for each header text and
        /// records its column. A header that is not found throws ArgumentException naming it.
        /// </summary>
        private void LoadIndexes(Worksheet worksheet)
        {
            var ca = new CellArea
            {
                StartRow = 0,
                StartColumn = 0,
                EndRow = worksheet.Cells.MaxDataRow + 1,
                EndColumn = worksheet.Cells.MaxDataColumn + 1
            };
            var cell = worksheet.Cells.FindString(CODE, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_CODE = cell.Column;
                if (IDX_CODE > highestColumn)
                {
                    highestColumn = IDX_CODE;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", CODE));

            cell = worksheet.Cells.FindString(COUNTRYCODE, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_COUNTRYCODE = cell.Column;
                if (IDX_COUNTRYCODE > highestColumn)
                {
                    highestColumn = IDX_COUNTRYCODE;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", COUNTRYCODE));

            cell = worksheet.Cells.FindString(NUTS, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_NUTS = cell.Column;
                if (IDX_NUTS > highestColumn)
                {
                    highestColumn = IDX_NUTS;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", NUTS));

            // The status columns go directly after the rightmost header column. For example,
            // headers in columns 0, 2 and 5 give IMPORTED 6 and ERROR_MESSAGE 7, leaving
            // highestColumn at 7 and row buffers of 8 cells.
            highestColumn++;
            IDX_IMPORTED = highestColumn;
            highestColumn++; IDX_ERROR_MESSAGE = highestColumn;
        }

        /// <summary>
        /// Joins the messages one per line and delegates to the single-message overload.
        /// </summary>
        private void WriteErrorExcel(TextWriter tw, Worksheet worksheet, int rowIndex, IEnumerable<String> errorMessages)
        {
            var message = new StringBuilder();
            foreach (var item in errorMessages)
            {
                message.AppendLine(item);
            }
            WriteErrorExcel(tw, worksheet, rowIndex, message.ToString());
        }

        /// <summary>
        /// Sends the message both to the log writer and to the row's error column, and sets the
        /// row's status to ERROR.
        /// </summary>
        private void WriteErrorExcel(TextWriter tw, Worksheet worksheet, int rowIndex, String errorMessage)
        {
            tw.WriteLine(errorMessage);
            worksheet.Cells[rowIndex, IDX_IMPORTED].Value = "ERROR";
            worksheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = errorMessage;
        }

        /// <summary>
        /// Process passes null as the message, so a successful row gets SUCCESS with a null error
        /// cell.
        /// </summary>
        private void WriteSuccessExcel(Worksheet worksheet, int rowIndex, String message)
        {
            worksheet.Cells[rowIndex, IDX_IMPORTED].Value = "SUCCESS";
            worksheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = message;
        }
    }
}
