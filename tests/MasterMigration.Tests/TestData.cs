using System;
using System.IO;
using System.Linq;
using AlneDex.Entities.Community.Common;
using AlneDex.Entities.Community.Companies;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Data;
using Fenlalio.CommonLibrary.Entities;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MasterMigration.Tests
{
    /// <summary>
    /// The tests share the settings and the store file: each starts from empty data and logs folders.
    /// </summary>
    internal static class TestData
    {
        public const string Workbook = "data/Test.xlsx";

        public static void Reset()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            foreach (var folder in new[] { "data", "logs" }.Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory("data");
            BusinessTransaction.PersistLog = true;
        }

        /// <summary>
        /// Writes a workbook with one sheet; a double is a number cell, null an absent cell.
        /// </summary>
        public static void Write(string path, string sheetName, params object[][] rows)
        {
            IWorkbook workbook = path.EndsWith(".xls") ? new HSSFWorkbook() : new XSSFWorkbook();
            var sheet = workbook.CreateSheet(sheetName);
            for (var r = 0; r < rows.Length; r++)
            {
                var row = sheet.CreateRow(r);
                for (var c = 0; c < rows[r].Length; c++)
                {
                    if (rows[r][c] is double)
                    {
                        row.CreateCell(c).SetCellValue((double)rows[r][c]);
                    }
                    else if (rows[r][c] != null)
                    {
                        row.CreateCell(c).SetCellValue((string)rows[r][c]);
                    }
                }
            }
            using (var stream = File.Create(path))
            {
                workbook.Write(stream);
            }
        }

        /// <summary>
        /// Runs the action with the console's input read from input; returns what it wrote to the
        /// console.
        /// </summary>
        public static string WithConsole(string input, Action action)
        {
            var output = new StringWriter();
            var consoleOut = Console.Out;
            var consoleIn = Console.In;
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(consoleOut);
                Console.SetIn(consoleIn);
            }
            return output.ToString();
        }

        public static string Run(Action<TextWriter> job)
        {
            var tw = new StringWriter();
            job(tw);
            return tw.ToString();
        }

        /// <summary>
        /// The newest dated copy of the test workbook.
        /// </summary>
        public static string Copy()
        {
            return Directory.GetFiles("data", "Test.xlsx_*.xlsx").OrderBy(f => f).Last();
        }

        /// <summary>
        /// The text of a cell of the newest dated copy.
        /// </summary>
        public static string Mark(string sheetName, int row, int column)
        {
            return new Aspose.Cells.Workbook(Copy()).Worksheets[sheetName].Cells[row, column].StringValue;
        }

        public static Company Company(string code, string vat, string commercialName = null)
        {
            var company = new Company { Code = code, VAT = vat, Name = code, CommercialName = commercialName ?? code, IsActive = true, Contact = new Contact { CountryCode = "PT" } };
            company.Persist();
            return company;
        }

        public static EntityList<T> All<T>() where T : BaseEntity
        {
            return Store.Query<T>(e => true);
        }
    }
}
