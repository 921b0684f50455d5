/*
 * Imports usual-supplier spreadsheets, one per company, from a configured folder. Process picks
 * each Excel file whose name without extension is a known company code and hands it to
 * ImportUsualSuppliers. That method asks the operator on the console for an import type and
 * uploads the file bytes to the archive. It then runs the import business transaction with the
 * returned file id and writes the result counts and any errors to the given writer.
 */
using Aspose.Cells;
using AlneDex.Archive.Client;
using AlneDex.Entities.Community.Common;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Consts;
using AlneDex.Entities.Community.Interests;
using AlneDex.Entities.Community.SupportData.BusinessTransactions;
using AlneDex.ReferenceData.Entities.Client;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Data;

namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    internal class UsualSuppliersLoader
    {
        public void Process(TextWriter tw)
        {
            //Reading the Excel
            var files = Directory.GetFiles(Path.Combine(ConfigurationManager.AppSettings["ExcelFilePath"], @"UsualSuppliersImportData")).Where(x => Path.GetExtension(x) == ".xlsx" || Path.GetExtension(x) == ".xls").ToArray();
            // The extension test is case-sensitive, so a file named ABC.XLSX is not picked up;
            // files are handled one after another, each with its own prompt.
            foreach (var file in files)
            {
                var fileNameOnly = Path.GetFileNameWithoutExtension(file);
                var fileNameOnlyWithExtension = Path.GetFileName(file);
                // The file name is the company code, so ACME01.xlsx is imported for company
                // ACME01; a name with no matching company is logged and that file is skipped.
                var companyData = CompanyGenerated.Repository.GetCompanyIdByCode(fileNameOnly);
                if (companyData == null)
                {
                    tw.WriteLine(@"Company Code:" + fileNameOnly + " doesn't exists.");
                    continue;
                }

                // The name with extension is passed so the full path can be rebuilt from the
                // configured folder.
                ImportUsualSuppliers(tw, fileNameOnly, fileNameOnlyWithExtension);

            }
        }

        /// <summary>
        /// Runs one import for one company: prompt for the type, archive the file, execute the
        /// transaction, then log its outcome.
        /// </summary>
        private static void ImportUsualSuppliers(TextWriter tw, string companyCode, string fileWithExtension)
        {
            tw.WriteLine();
            tw.WriteLine("Import Usual Suppliers: Start for company " + companyCode);

            tw.WriteLine("Insert 0, 1 to define Import Type:");
            tw.WriteLine("0 = Add Usual Suppliers");
            tw.WriteLine("1 = Override Old Usual Supplier List");

            ImportTypeEnum importType;
            // Blocks until the operator enters a valid type, and aborts the import when the input
            // ends; there is no way to skip a file from this prompt.
            while (true)
            {
                var consoleImportType = Console.ReadLine();
                if (consoleImportType == null)
                {
                    throw new EndOfStreamException("The input ended before an import type was entered.");
                }
                // Enum.TryParse also accepts any integer text, so the IsDefined check is what
                // rejects numbers with no matching member and repeats the prompt.
                var successfullyParsed = Enum.TryParse<ImportTypeEnum>(consoleImportType, out importType);
                if (successfullyParsed && Enum.IsDefined(typeof(ImportTypeEnum), importType))
                {
                    break;
                }

                // This hint goes to the console, not to tw, so it does not appear in the import
                // log.
                Console.WriteLine("Enter a valid number.");
            }
            var filePath = Path.Combine(ConfigurationManager.AppSettings["ExcelFilePath"], @"UsualSuppliersImportData", fileWithExtension);
            // The file is stored under the company code as its name, and the returned id becomes
            // UploadedFileId, so the upload has to happen before the transaction is built.
            var fileId = StoreFileInArchive(filePath, companyCode, CommonSettings.SystemUserCode, companyCode);

            DataSheetImportUsualSuppliersBusinessTransactionOuput output = new DataSheetImportUsualSuppliersBusinessTransactionOuput();

            var ai = new ApplicationInfo()
            {
                ClientApplicationName = CommonSettings.ApplicationName,
                ClientApplicationDateTime = DateTime.UtcNow
            };

            // The transaction runs as the system user and company with a fixed "pt" culture and
            // language.
            var si = new SessionInfo
            {
                ResponsibleUser = CommonSettings.SystemUserCode,
                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                CultureCode = "pt",
                LanguageCode = "pt"
            };

            var btx = new DataSheetImportUsualSuppliersBusinessTransaction(ai, si, new ProcessInfo());

            try
            {
                tw.WriteLine("Initialize Input Transaction");
                btx.Input = new DataSheetImportUsualSuppliersBusinessTransactionInput()
                {
                    ImportType = importType,
                    CompanyCode = companyCode,
                    UploadedFileId = fileId,
                };
                tw.WriteLine("Execute Transaction");
                // If Execute throws, the finally block still disposes the transaction, but the
                // exception leaves this method and Process, so later files are not imported.
                btx.Execute();
                tw.WriteLine("getting Output from Transaction");
                output = btx.Output;
            }
            finally
            {
                if (btx != null)
                {
                    // cleanup needed resources
                    btx.Dispose();
                }
            }
            // Success is printed whether it is true or false; the counts are whatever the
            // transaction set.
            tw.WriteLine( "Transaction Result: " + output.Success);
            tw.WriteLine("Transaction Count Actual Usual Suppliers: " + output.ImportedUsualSuppliersCount);
            tw.WriteLine("Transaction Count Removed Usual Suppliers: " + output.RemovedUsualSuppliersCount);
            tw.WriteLine();

            // Each error entry is written as its key, a colon, then its text.
            if (output.ErrorMessage.Count > 0)
            {
                tw.WriteLine("Error Message Log:");
                foreach (var errorMessage in output.ErrorMessage)
                {
                    tw.WriteLine(errorMessage.Key + ": " + errorMessage.Value);
                }
            }
            tw.WriteLine("Import Usual Suppliers: Finished for company " + companyCode);
            tw.WriteLine();
        }

        /// <summary>
        /// Reads the whole file into memory and returns the archive's identifier for the stored
        /// temp file.
        /// </summary>
        private static string StoreFileInArchive(string filePath, string fileName, string userCode, string companyCode)
        {
            var clientArchive = new ClientArchive();
            var file = File.ReadAllBytes(filePath);
            return clientArchive.StoreTempFileFromByteArr(fileName, file, userCode, companyCode);
        }
    }
}
