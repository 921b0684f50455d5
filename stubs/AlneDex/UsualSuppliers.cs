// Stand-in for the platform's usual-suppliers import (AlneDex.Entities.Community) and for its
// archive service (AlneDex.Archive.Client), which keeps files in the ArchiveDirectory folder.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Transactions;
using Aspose.Cells;
using AlneDex.Archive.Client;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Consts;
using AlneDex.Entities.Community.Supplier;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Community.Supplier
{
    public class UsualSupplier : BaseEntity
    {
        public static readonly UsualSupplierRepository Repository = new UsualSupplierRepository();

        public int CompanyId { get; set; }
        public int SupplierId { get; set; }
    }

    public class UsualSupplierRepository : BaseRepository<UsualSupplier>
    {
        public EntityList<UsualSupplier> ByCompany(int companyId)
        {
            return Where(u => u.CompanyId == companyId);
        }

        public void Delete(IEnumerable<UsualSupplier> usualSuppliers)
        {
            Fenlalio.CommonLibrary.Data.Store.Delete(usualSuppliers);
        }
    }
}

namespace AlneDex.Entities.Community.Consts
{
    public enum ImportTypeEnum
    {
        Add = 0,
        Override = 1,
    }
}

namespace AlneDex.Entities.Community.SupportData.BusinessTransactions
{
    public class DataSheetImportUsualSuppliersBusinessTransactionInput
    {
        public ImportTypeEnum ImportType { get; set; }
        public string CompanyCode { get; set; }
        public string UploadedFileId { get; set; }
    }

    public class DataSheetImportUsualSuppliersBusinessTransactionOuput
    {
        public bool Success { get; set; }
        public int ImportedUsualSuppliersCount { get; set; }
        public int RemovedUsualSuppliersCount { get; set; }
        public Dictionary<string, string> ErrorMessage { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Fills a company's usual-supplier list from an archived workbook: first sheet, a header
    /// "Company Fiscal Id", one supplier a row.
    /// </summary>
    public class DataSheetImportUsualSuppliersBusinessTransaction : BusinessTransaction
    {
        private const string COMPANY_VAT = "Company Fiscal Id";

        public DataSheetImportUsualSuppliersBusinessTransaction(ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
            : base(typeof(DataSheetImportUsualSuppliersBusinessTransaction).FullName, applicationInfo, sessionInfo, processInfo)
        {
        }

        public DataSheetImportUsualSuppliersBusinessTransactionInput Input { get; set; }

        public DataSheetImportUsualSuppliersBusinessTransactionOuput Output { get; private set; }

        /// <summary>
        /// Override first removes the company's list. A fiscal id with no company is reported by
        /// its one-based row and skipped; a supplier already listed is not added twice.
        /// </summary>
        public void Execute()
        {
            var output = new DataSheetImportUsualSuppliersBusinessTransactionOuput();
            var companyId = CompanyGenerated.Repository.GetCompanyIdByCode(Input.CompanyCode).Value;
            var cells = new Workbook(ClientArchive.PathOf(Input.UploadedFileId)).Worksheets[0].Cells;
            var header = cells.FindString(COMPANY_VAT, null, new CellArea { EndRow = cells.MaxDataRow, EndColumn = cells.MaxDataColumn });
            if (header == null)
            {
                throw new ArgumentException(string.Format("Column Not Found {0}", COMPANY_VAT));
            }

            using (var scope = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
            {
                var usualSuppliers = UsualSupplier.Repository.ByCompany(companyId);
                if (Input.ImportType == ImportTypeEnum.Override)
                {
                    UsualSupplier.Repository.Delete(usualSuppliers);
                    output.RemovedUsualSuppliersCount = usualSuppliers.Count;
                    usualSuppliers.Clear();
                }
                for (var row = header.Row + 1; row <= cells.MaxDataRow; row++)
                {
                    var vat = cells[row, header.Column].StringValue.Trim();
                    if (vat.Length == 0)
                    {
                        continue;
                    }
                    var supplier = Company.Repository.GetCompanyByVAT(vat).FirstOrDefault();
                    if (supplier == null)
                    {
                        output.ErrorMessage[(row + 1).ToString()] = string.Format("Company with fiscal id {0} does not exist.", vat);
                    }
                    else if (!usualSuppliers.Exists(u => u.SupplierId == supplier.Id))
                    {
                        var usualSupplier = new UsualSupplier { CompanyId = companyId, SupplierId = supplier.Id };
                        usualSupplier.Persist();
                        usualSuppliers.Add(usualSupplier);
                    }
                }
                output.ImportedUsualSuppliersCount = usualSuppliers.Count;
                output.Success = output.ErrorMessage.Count == 0;
                scope.Complete();
            }
            Output = output;
        }
    }
}

namespace AlneDex.Archive.Client
{
    public class ClientArchive
    {
        /// <summary>
        /// Writes the file under ArchiveDirectory, in a folder of its own named by the new file's
        /// id, and returns that id.
        /// </summary>
        public string StoreTempFileFromByteArr(string fileName, byte[] bytes, string userCode, string companyCode)
        {
            var fileId = Guid.NewGuid().ToString("N");
            var folder = Path.Combine(ConfigurationManager.AppSettings["ArchiveDirectory"], fileId);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, fileName), bytes);
            return fileId;
        }

        internal static string PathOf(string fileId)
        {
            return Directory.GetFiles(Path.Combine(ConfigurationManager.AppSettings["ArchiveDirectory"], fileId)).Single();
        }
    }
}
