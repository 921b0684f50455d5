/*
 * Checks UsualSuppliersLoader, which reads one workbook per company from a data folder, asks on
 * the console how to import, links each listed fiscal id as a usual supplier of that company and
 * archives the file. Import rebuilds the folder for each run and types answers at the prompts. The
 * tests then compare the combined log and console text with the stored supplier links.
 */
using System;
using System.IO;
using System.Linq;
using AlneDex.Database.Community.Migration.MasterMigration.Loading;
using AlneDex.Entities.Community.Supplier;
using Xunit;

namespace MasterMigration.Tests
{
    public class UsualSuppliersTests
    {
        private const string Folder = "data/UsualSuppliersImportData";

        /// <summary>
        /// Runs the loader over the folder with answers typed at its import-type prompts; returns
        /// what it wrote to the log and to the console.
        /// </summary>
        private static string Import(string answers, params string[] files)
        {
            // Clears files left by earlier runs so that only the files named in this call are
            // imported.
            Directory.CreateDirectory(Folder);
            foreach (var file in Directory.GetFiles(Folder))
            {
                File.Delete(file);
            }
            foreach (var file in files)
            {
                // Each spec is "file:fiscal id:fiscal id…"; the first part names the file and each
                // later part becomes one row under a Company Fiscal Id header.
                TestData.Write(Path.Combine(Folder, file.Split(':')[0]), "Suppliers",
                    new[] { new object[] { "Company Fiscal Id" } }.Concat(file.Split(':').Skip(1).Select(vat => new object[] { vat })).ToArray());
            }
            string log = null;
            // The console text is captured around the run while the log is assigned inside it;
            // both are returned together.
            var console = TestData.WithConsole(answers, () => log = TestData.Run(tw => new UsualSuppliersLoader().Process(tw)));
            return log + console;
        }

        [Fact]
        public void AFileOfACompanyIsArchivedAndFillsItsListAndAFileOfNoCompanyIsSkipped()
        {
            TestData.Reset();
            var acme = TestData.Company("ACME", "PT1");
            var beta = TestData.Company("BETA", "ES2");
            var gamma = TestData.Company("GAMMA", "PT3");

            // Only the ACME file prompts, since NOPE has no company; 7 and x are rejected before 0
            // is accepted.
            var output = Import("7\nx\n0\n", "ACME.xlsx:es2:PT3:XX9", "NOPE.xlsx:PT3");

            Assert.Contains("Company Code:NOPE doesn't exists.", output);
            Assert.Equal(2, output.Split("Enter a valid number.").Length - 1);
            // The result is False because XX9 is unknown, yet the two valid suppliers are still
            // stored; es2 matches ES2 regardless of case.
            Assert.Contains("Transaction Result: False", output);
            Assert.Contains("Transaction Count Actual Usual Suppliers: 2", output);
            Assert.Contains("Transaction Count Removed Usual Suppliers: 0", output);
            // Row 4 is the third fiscal id, counting the header as row 1.
            Assert.Contains("4: Company with fiscal id XX9 does not exist.", output);
            Assert.Equal(new[] { acme.Id + ":" + beta.Id, acme.Id + ":" + gamma.Id }, TestData.All<UsualSupplier>().Select(u => u.CompanyId + ":" + u.SupplierId));
            // Only the ACME file is archived, under a name without extension.
            Assert.Equal("ACME", Path.GetFileName(Directory.GetFiles("data/archive", "*", SearchOption.AllDirectories).Single()));
        }

        [Fact]
        public void AddKeepsTheListWithoutDuplicatesAndOverrideReplacesIt()
        {
            TestData.Reset();
            var acme = TestData.Company("ACME", "PT1");
            TestData.Company("BETA", "ES2");
            var gamma = TestData.Company("GAMMA", "PT3");
            Import("0\n", "ACME.xlsx:ES2:PT3");

            // Answer 0 adds: ES2, listed twice and already linked, leaves the count at two links.
            var add = Import("0\n", "ACME.xls:ES2:ES2");
            Assert.Contains("Transaction Result: True", add);
            Assert.Contains("Transaction Count Actual Usual Suppliers: 2", add);
            Assert.Equal(2, TestData.All<UsualSupplier>().Count);

            // Answer 1 replaces the two existing links with GAMMA alone.
            var replace = Import("1\n", "ACME.xls:PT3");
            Assert.Contains("Transaction Count Actual Usual Suppliers: 1", replace);
            Assert.Contains("Transaction Count Removed Usual Suppliers: 2", replace);
            Assert.Equal(acme.Id + ":" + gamma.Id, TestData.All<UsualSupplier>().Select(u => u.CompanyId + ":" + u.SupplierId).Single());
        }
    }
}
