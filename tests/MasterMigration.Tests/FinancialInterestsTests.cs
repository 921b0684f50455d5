/*
 * Drives the financial extract and the interests loader over one-sheet workbooks. It checks the
 * stored Financial, CompanyProfile and Interest records, the output text and the row marks.
 * Financial rows are matched to companies by Company Fiscal Id, and one bad mandatory value
 * rejects the whole sheet. Interest rows are grouped instead: rows with no Reference that follow a
 * row of the same company join its interest, and each group is stored or marked ERROR as one.
 * Repeated runs check that nothing is stored twice.
 */
using System;
using System.IO;
using System.Linq;
using AlneDex.Database.Community.Migration.MasterMigration.Loading;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Directory;
using AlneDex.Entities.Community.Interests;
using AlneDex.Entities.Community.Users;
using Xunit;

namespace MasterMigration.Tests
{
    public class FinancialInterestsTests
    {
        /// <summary>
        /// Prepends the four-column header and returns what ExcelDataAccess wrote; the header order
        /// fixes which column each value lands in.
        /// </summary>
        private static string LoadFinancial(params object[][] rows)
        {
            TestData.Write(TestData.Workbook, "Financial", new[] { new object[] { "Fiscal Year", "Revenue", "EBITDA", "Company Fiscal Id" } }.Concat(rows).ToArray());
            return TestData.Run(tw => new FinancialExctract().ExcelDataAccess(tw, "Financial"));
        }

        /// <summary>
        /// The header has five columns, 0 to 4, so the mark is read at column 5 and the row's
        /// message at column 6.
        /// </summary>
        private static string LoadInterests(params object[][] rows)
        {
            TestData.Write(TestData.Workbook, "Interests", new[] { new object[] { "Reference", "Title", "Category Code", "Scope", "Company Fiscal Id" } }.Concat(rows).ToArray());
            return TestData.Run(tw => new InterestsLoader().Process(tw, "Interests"));
        }

        [Fact]
        public void FinancialRecordsAreStoredWithTheLatestYearInTheProfileAndNotStoredTwice()
        {
            TestData.Reset();
            var acme = TestData.Company("ACME", "PT500100200", "Acme");
            var beta = TestData.Company("BETA", "ESB123");
            // The empty array writes a row with no cells, which must be skipped, leaving four
            // records. Revenue is text and is kept as written, +5% included. ACME's years come out
            // of order, so its profile must take the highest year, not the last one read.
            object[][] rows =
            {
                new object[] { 2022d, "1000000", 150000.5d, "PT500100200" },
                new object[] { },
                new object[] { 2023d, "+5%", 175000d, "PT500100200" },
                new object[] { 2021d, "900000", 1d, "PT500100200" },
                new object[] { 2021d, "200000", -1000d, "ESB123" },
            };

            LoadFinancial(rows);

            var records = TestData.All<Financial>();
            Assert.Equal(new[] { "2022:1000000:150000.5:ACME", "2023:+5%:175000:ACME", "2021:900000:1:ACME", "2021:200000:-1000:BETA" },
                records.Select(f => f.FiscalYear + ":" + f.RevenueChange + ":" + f.EBITDA + ":" + f.CompanyFinancialRecords.Code));
            var profiles = TestData.All<CompanyProfile>();
            // One profile per company. ACME's selected year is 2023, the largest of 2022, 2023 and
            // 2021; BETA's is its only year, 2021.
            Assert.Equal(new[] { acme.Id + ":2023", beta.Id + ":2021" }, profiles.Select(p => p.Owner.Id + ":" + p.SelectedFiscalYear.FiscalYear));

            // The same rows again: Acme is reported by its commercial name, and the record count
            // stays at four.
            var output = LoadFinancial(rows);

            Assert.Contains("The company with commercial name Acme already has financial data", output);
            Assert.Equal(4, TestData.All<Financial>().Count);
        }

        [Fact]
        public void ABadMandatoryValueOnAnyRowRejectsTheWholeSheet()
        {
            TestData.Reset();
            TestData.Company("ACME", "PT500100200");

            // Each call overwrites the workbook with one good row and one bad one, a text year or
            // an absent EBITDA. Even the good 2022 rows must not be stored.
            var badYear = LoadFinancial(new object[] { 2022d, "1", 1d, "PT500100200" }, new object[] { "20x3", "1", 1d, "PT500100200" });
            var noEbitda = LoadFinancial(new object[] { 2022d, "1", 1d, "PT500100200" }, new object[] { 2023d, "1", null, "PT500100200" });

            Assert.Contains("Invalid data in mandatory field Fiscal Year", badYear);
            Assert.Contains("Please verify mandatory data", badYear);
            Assert.Contains("Please verify mandatory data", noEbitda);
            Assert.Empty(TestData.All<Financial>());
        }

        [Fact]
        public void AnUnknownFiscalIdAbortsTheFinancialImport()
        {
            TestData.Reset();

            // After Reset no company exists, so XX1 matches nothing and the extract throws exactly
            // System.Exception.
            var error = Assert.Throws<Exception>(() => LoadFinancial(new object[] { 2022d, "1", 1d, "XX1" }));

            Assert.Equal("Company with VAT XX1 does not exist.", error.Message);
        }

        [Fact]
        public void ConsecutiveRowsOfACompanyMakeOneInterestWithDistinctNewestCategories()
        {
            TestData.Reset();
            var acme = TestData.Company("ACME", "PT500100200");
            var beta = TestData.Company("BETA", "ESB123");
            // ANA becomes ACME's primary contact. Persisting ACME again updates its stored record,
            // since its Id is already set.
            var user = new User { Code = "ANA" };
            user.Persist();
            acme.PrimaryContact = user;
            acme.Persist();

            // The next two ACME rows have no Reference, Title or Scope and join INT-1. Their
            // codes, 1000, 2000 and 1000, must reduce to two categories.
            LoadInterests(new object[] { "INT-1", "Office supplies", 1000d, "Public", "PT500100200" },
                new object[] { null, null, 2000d, null, "PT500100200" },
                new object[] { null, null, 1000d, null, "PT500100200" },
                new object[] { "INT-2", "Services", 2000d, "Private", "ESB123" });

            var interests = TestData.All<Interest>();
            // CreatedById is the primary contact for ACME. BETA has none, so it gets 1, the Id the
            // store gives the system user in a new file.
            Assert.Equal(new[] { "INT-1:Public:" + acme.Id + ":" + user.Id, "INT-2:Private:" + beta.Id + ":1" },
                interests.Select(i => i.Reference + ":" + i.Scope + ":" + i.OwnerId + ":" + i.CreatedById));
            Assert.Equal(new[] { "1000:VORCAT:2023", "2000:VORCAT:2023" },
                interests[0].ManuallyIntroducedCategories.Select(c => c.InterestCategoryCode + ":" + c.InterestCategoryNorm + ":" + c.InterestCategoryVersion));
            // Every row is marked SUCCESS, the joined rows included.
            Assert.All(new[] { 1, 2, 3, 4 }, row => Assert.Equal("SUCCESS", TestData.Mark("Interests", row, 5)));

            // Rerunning on the marked copy must still leave two interests.
            File.Copy(TestData.Copy(), TestData.Workbook, true);
            new InterestsLoader().Process(new StringWriter(), "Interests");
            Assert.Equal(2, TestData.All<Interest>().Count);
        }

        [Fact]
        public void AGroupWithABadCategoryScopeOrCompanyIsMarkedAndTheOthersGoOn()
        {
            TestData.Reset();
            TestData.Company("ACME", "PT500100200");
            TestData.Company("BETA", "ESB123");

            // Groups: rows 1 and 2 (INT-1, with code 9999 on its second row), row 3 (scope World),
            // row 4 (fiscal id XX1) and row 5, the only valid one.
            var output = LoadInterests(new object[] { "INT-1", "Bad category", 1000d, "Public", "PT500100200" },
                new object[] { null, null, 9999d, null, "PT500100200" },
                new object[] { "INT-2", "Bad scope", 1000d, "World", "ESB123" },
                new object[] { "INT-3", "No company", 1000d, "Public", "XX1" },
                new object[] { "INT-4", "Good", 3000d, "Public", "PT500100200" });

            // Messages count the header as row 1, so zero-based rows 2, 3 and 4 are reported as
            // rows 3, 4 and 5.
            Assert.Contains("Invalid category [9999] at row 3;", output);
            Assert.Contains("Invalid Scope [World] at row 4;", output);
            Assert.Contains("The Company with Company Fiscal Id [XX1] does not exist or its not active at row 5;", output);
            Assert.Equal(new[] { "ERROR", "ERROR", "ERROR", "ERROR", "SUCCESS" }, new[] { 1, 2, 3, 4, 5 }.Select(row => TestData.Mark("Interests", row, 5)));
            // The category message, with its trailing space, sits on the group's first row, though
            // 9999 is on the second.
            Assert.Equal("Invalid category [9999] at row 3; ", TestData.Mark("Interests", 1, 6));
            // Only INT-4 is stored. Its code 3000 carries version 2019, while 1000 and 2000
            // carried 2023, so the version depends on the code.
            Assert.Equal("3000:2019", TestData.All<Interest>().Single().ManuallyIntroducedCategories.Select(c => c.InterestCategoryCode + ":" + c.InterestCategoryVersion).Single());
        }
    }
}
