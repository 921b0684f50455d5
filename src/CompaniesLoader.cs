/*
 * Imports companies row by row from a named sheet of the configured workbook, driven by an XML
 * field map, and records each row's outcome in two columns placed right after the header cells.
 * Process first reads the header rows through LoadIndexes to place those columns. It then skips
 * rows already marked SUCCESS and rejects rows whose VAT already exists via IsDataToImportValid.
 * Each remaining row is filled, flagged and persisted as a Company plus a marketplace
 * configuration inside one transaction per row. The two column indexes are instance state set once
 * from the header, and the marked-up workbook is saved under a timestamped name when the loop
 * ends.
 */
using Aspose.Cells;
using AlneDex.Entities.Community.Companies;
using AlneDex.ReferenceData.Entities.Client.Reference;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Threading;
using System.Transactions;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.ImportConfiguration.MetaModels;


namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    //Se o fornecedor ainda não existir, é criado no sistema.
    //Antes de importar o Fornecedor, a importação verifica se o VAT Number, em primeiro lugar.
    public class CompaniesLoader
    {

        /// <summary>
        /// Column index of the SUCCESS/ERROR status. It stays -1 until LoadIndexes sets it, and the
        /// message column always comes right after it.
        /// </summary>
        private int IDX_IMPORTED = -1;
        private int IDX_ERROR_MESSAGE = -1;

        public void Process(TextWriter tw, string sheetName)
        {
            tw.WriteLine("#Processing Companies...");
            var excelPath = Path.Combine(ConfigurationManager.AppSettings["ExcelFilePath"], ConfigurationManager.AppSettings["ExcelFileName"]);
            if (!File.Exists(excelPath))
            {
                throw new FileNotFoundException("ExcelFilePath + ExcelFileName not found.");
            }

            var workbook = new Aspose.Cells.Workbook(excelPath);
            var worksheet = workbook.Worksheets[sheetName];

            var XMLConfigPath = ConfigurationManager.AppSettings["ConfigurationFilePath"];
            if (!File.Exists(XMLConfigPath))
            {
                throw new FileNotFoundException("ConfigurationFilePath not found.");
            }

            var bytes = File.ReadAllBytes(XMLConfigPath);
            // The deserialized configuration supplies BeginDataLine, the zero-based index of the
            // first data row, and FieldMap, which pairs sheet columns with Company paths.
            var config = ImportConfiguration.Deserialize(bytes);

            try
            {
                foreach (Row rowToProcess in worksheet.Cells.Rows)
                {
                    // Header rows come first, so the status columns are known before any data row
                    // is marked. This needs BeginDataLine of at least 1, or the indexes stay -1.
                    if (rowToProcess.Index < config.BeginDataLine)
                    {
                        LoadIndexes(rowToProcess);
                        continue;
                    }

                    // Rows marked SUCCESS are skipped, so a workbook saved by an earlier run can
                    // be fed back without importing those rows twice.
                    if (worksheet.Cells[rowToProcess.Index, IDX_IMPORTED] != null &&
                        worksheet.Cells[rowToProcess.Index, IDX_IMPORTED].StringValue == "SUCCESS")
                    {
                        continue;
                    }

                    string errorMessage;
                    // The VAT check runs outside the per-row try. A lookup failure there ends the
                    // whole loop through the outer catch instead of marking just that row.
                    if (!IsDataToImportValid(rowToProcess, config.FieldMap, out errorMessage))
                    {
                        WriteErrorExcel(tw, worksheet, rowToProcess.Index, errorMessage);
                        continue;
                    }

                    CustomList<string> errorMessages = new CustomList<string>();
                    try
                    {
                        // Nothing commits unless scope.Complete is reached. A continue or an
                        // exception leaves the using blocks first, and the scope is then disposed
                        // without completion.
                        using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
                        {

                            #region Transaction management
                            BusinessTransaction.PersistLog = false;
                            var entityFullName = typeof(CompaniesLoader).FullName;
                            var applicationInformation = new Fenlalio.CommonLibrary.BusinessTransactions.ApplicationInfo
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            };

                            using (BusinessTransaction businessTransaction = new BusinessTransaction(entityFullName, applicationInformation,
                                new Fenlalio.CommonLibrary.BusinessTransactions.SessionInfo
                                {
                                    ResponsibleUser = CommonSettings.SystemUserCode,
                                    LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                    CultureCode = Thread.CurrentThread.CurrentCulture.Name
                                }, new Fenlalio.CommonLibrary.BusinessTransactions.ProcessInfo(), false))
                            {
                                #endregion

                                var company = new Company();
                                // Values are read through the field map, and problems are appended
                                // to errorMessages rather than thrown.
                                company.FillFromExcelRow(rowToProcess, config.FieldMap, errorMessages);

                                if (errorMessages.Count > 0)
                                {
                                    WriteErrorExcel(tw, worksheet, rowToProcess.Index, errorMessages);
                                    // The continue leaves both using blocks before Complete, so
                                    // the row is marked ERROR and its transaction is not
                                    // completed.
                                    continue;
                                }
                                company.IsActive = true;
                                company.IsAccredited = true;
                                company.IndependentWorker = false;
                                company.AllowFenlalioConnect = false;
                                company.TeamsLimitedUsersAccess = false;
                                // Example: BuyerSupplier sets both flags, Buyer sets only IsBuyer,
                                // Supplier sets only IsSupplier, and any other value leaves both
                                // false.
                                company.IsBuyer = company.WantToDO.Value == WantToDOEnum.BuyerSupplier ||
                                                  company.WantToDO.Value == WantToDOEnum.Buyer ;
                                company.IsSupplier = company.WantToDO.Value == WantToDOEnum.BuyerSupplier ||
                                                     company.WantToDO.Value == WantToDOEnum.Supplier ;

                                company.DefaultMarketplaceConfiguration = ConfigurationManager.AppSettings["DefaultMarketplaceConfiguration"];
                                company.Persist();
                                
                                // A configuration is added only when none exists for company.Code,
                                // which is read after Persist.
                                var companyMkt = CompanyMarketplaceConfigurations.Repository.CompanyGetMarketplaceConfigurationByCompanyCode(company.Code);
                                if (companyMkt == null || companyMkt.Count == 0)
                                {
                                    var companyMarketplaceConfigurations = new CompanyMarketplaceConfigurations();
                                    companyMarketplaceConfigurations.Company = company.Code;
                                    companyMarketplaceConfigurations.Portal = ConfigurationManager.AppSettings["PortalCode"];
                                    companyMarketplaceConfigurations.MarketplaceConfiguration = ConfigurationManager.AppSettings["DefaultMarketplaceConfiguration"];
                                    companyMarketplaceConfigurations.Persist();
                                }

                                // If the commit fails while the scope is disposed, the exception
                                // reaches the catch below, which overwrites this SUCCESS mark with
                                // ERROR.
                                WriteSuccessExcel(worksheet, rowToProcess.Index);
                                scope.Complete();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The catch is per row: the row is marked ERROR with every message and the
                        // stack trace, and the loop goes on with the next row.
                        WriteErrorExcel(tw, worksheet, rowToProcess.Index, ex.GetAllMessagesAndStackTrace());
                    }
                }
            }
        catch (Exception ex)
            {
	            // Errors outside the per-row handling end the loop here; the finally still saves
	            // whatever marks were written so far.
	            tw.WriteLine(ex.GetAllMessagesAndStackTrace());
            }
            finally
            {
                // The output name is the full input path plus an underscore, a local timestamp and
                // .xlsx, so the input file keeps its name. Dots separate the time parts because
                // colons are not allowed in Windows file names.
                workbook.Save(string.Format("{0}_{1}{2}", excelPath, DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"), ".xlsx"));
            }
        }


        /// <summary>
        /// Puts the status column just past the last non-empty cell of the header row, with the
        /// message column after it, whatever cells are blank before it. Example: a header row whose
        /// last cell is in column 4 gives status at 5 and message at 6.
        /// </summary>
        private void LoadIndexes(Row rowToProcess)
        {
            // Only the first header row that has cells sets the indexes. An empty header row
            // leaves idx at 0, so IDX_IMPORTED becomes 0 and the next header row recomputes both.
            if (IDX_IMPORTED <= 0)
            {
                var idx = 0;
                foreach (Cell cell in rowToProcess)
                {
                    idx = cell.Column + 1;
                }

                this.IDX_IMPORTED = idx++;
                this.IDX_ERROR_MESSAGE = idx;
            }
        }

        //Opção para pesquisar o campo/valores que devem ser únicos no import dos dados da tabela Company
        private bool IsDataToImportValid(Row rowToProcess, List<FieldMapElement> config, out string errorMessage)
        {
            // Only field-map entries whose Path is exactly "VAT" are checked. Each existing
            // company with that VAT fails the row, all failures are joined into errorMessage, and
            // errorMessage stays null when the row is valid.
            var isValid = true;
            var errorMessageBuilder = new StringBuilder();
            errorMessage = null;

            foreach (FieldMapElement fieldMapConfig in config)
            {
                if (!"VAT".Equals(fieldMapConfig.Path))
                {
                    continue;
                }
                // ExcelColumn holds a column letter, converted to a zero-based index; for example
                // "C" becomes 2.
                var propValue = rowToProcess[Aspose.Cells.CellsHelper.ColumnNameToIndex(fieldMapConfig.ExcelColumn)];
                // An empty VAT cell is not checked for duplicates.
                if (propValue.Value == null)
                {
                    continue;
                }
               
                var vat = propValue.StringValue;
                EntityList<Company> companiesWithVat = null;
                BusinessTransaction.PersistLog = false;
                using (BusinessTransaction businessTransaction = new BusinessTransaction(typeof(CompaniesLoader).FullName,
                    new Fenlalio.CommonLibrary.BusinessTransactions.ApplicationInfo
                    {
                        ClientApplicationName = CommonSettings.ApplicationName,
                        ClientApplicationDateTime = DateTime.UtcNow
                    },
                    new Fenlalio.CommonLibrary.BusinessTransactions.SessionInfo
                    {
                        ResponsibleUser = CommonSettings.SystemUserCode,
                        LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                        CultureCode = Thread.CurrentThread.CurrentCulture.Name
                    },new Fenlalio.CommonLibrary.BusinessTransactions.ProcessInfo(), false))
                {
                    //Business transaction to get companies by VAT
                    companiesWithVat = Company.Repository.GetCompanyByVAT(vat, null);
                }
                if (companiesWithVat != null && companiesWithVat.Count > 0)
                {
                    isValid = false;
                    // The +1 turns the zero-based row index into the row number shown in Excel;
                    // for example, index 4 is reported as row 5.
                    errorMessageBuilder.AppendLine($"VAT [{vat}] already exists on Next Platform at row {rowToProcess.Index + 1}; ");
                }
            }

            if (!isValid)
            {
                errorMessage = errorMessageBuilder.ToString();
            }

            return isValid;
        }


        private void WriteErrorExcel(TextWriter tw, Worksheet worksheet,
            int rowIndex, IEnumerable<string> errorMessages)
        {
            // Each message goes on its own line, then the joined text follows the same path as a
            // single message.
            var builder = new StringBuilder();
            foreach (var error in errorMessages)
            {
                builder.AppendLine(error);
            }
            WriteErrorExcel(tw, worksheet, rowIndex, builder.ToString());
        }

        private void WriteErrorExcel(TextWriter tw, Worksheet worksheet, int rowIndex, string errorMessage)
        {
            // The message is logged and also stored in the row, with the status set to ERROR.
            tw.WriteLine(errorMessage);
            worksheet.Cells[rowIndex, IDX_IMPORTED].Value = "ERROR";
            worksheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = errorMessage;

        }

        private void WriteSuccessExcel(Worksheet worksheet, int rowIndex, string message = null)
        {
            // A null message clears any error text left in the message column by an earlier run.
            worksheet.Cells[rowIndex, IDX_IMPORTED].Value = "SUCCESS";
            worksheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = message;
        }


    }
}
