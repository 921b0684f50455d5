/*
 * Checks the Companies loader and the marketplace loader against one-sheet workbooks, each test
 * starting from TestData.Reset. The tests look at three things: the stored Company and
 * CompanyMarketplaceConfigurations records, the text each loader writes to its TextWriter, and the
 * marks in the newest dated copy of the workbook. TestData.Mark reads zero-based cells, so row 1
 * is the first data row under the header. Rerunning a loader on the marked copy checks that a
 * marked row is not stored a second time.
 */
using System;
using System.IO;
using System.Linq;
using AlneDex.Database.Community.Migration.MasterMigration.Loading;
using AlneDex.Entities.Community.Companies;
using Xunit;

namespace MasterMigration.Tests
{
    public class CompaniesTests
    {
        /// <summary>
        /// Eight columns, indexes 0 to 7, so the loader's SUCCESS or ERROR mark is read at column
        /// 8, the first one past CountryCode.
        /// </summary>
        private static readonly object[] Header = { "Code", "Name", "CommercialName", "VAT", "WantToDO", "Email", "Phone", "CountryCode" };

        /// <summary>
        /// Writes Header plus the given rows to the shared test workbook and returns what the
        /// loader wrote. A row shorter than Header has no cells past its end, so those columns read
        /// as absent.
        /// </summary>
        private static string Import(params object[][] rows)
        {
            TestData.Write(TestData.Workbook, "Companies", new[] { Header }.Concat(rows).ToArray());
            return TestData.Run(tw => new CompaniesLoader().Process(tw, "Companies"));
        }

        [Fact]
        public void CompaniesAreStoredWithMarketplaceAndMarkedAndTheCopyImportsNothingTwice()
        {
            TestData.Reset();
            // The third row has no Code, so only the first two codes are compared exactly and the
            // third need only be non-empty. WantToDO drives the flags: Buyer gives buyer only,
            // Supplier gives supplier only, BuyerSupplier gives both. The phone is the number cell
            // 912345678d and must come back as the text 912345678.
            Import(new object[] { "ACME", "Acme Lda", "Acme", "PT500100200", "Buyer", "info@acme.pt", 912345678d, "PT" },
                new object[] { "BETA", "Beta SA", "Beta", "ESB123", "Supplier" },
                new object[] { null, "Gamma Lda", "Gamma", "PT500300400", "BuyerSupplier" });

            var companies = TestData.All<Company>();
            Assert.Equal(new[] { "ACME", "BETA" }, companies.Take(2).Select(c => c.Code));
            Assert.False(string.IsNullOrEmpty(companies[2].Code));
            Assert.Equal(new[] { true, false, true }, companies.Select(c => c.IsBuyer));
            Assert.Equal(new[] { false, true, true }, companies.Select(c => c.IsSupplier));
            Assert.All(companies, c => Assert.True(c.IsActive && c.IsAccredited && c.DefaultMarketplaceConfiguration == "DEFAULT"));
            Assert.Equal("912345678", companies[0].Contact.PhoneNumber);
            var configurations = TestData.All<CompanyMarketplaceConfigurations>();
            // One configuration per company, listed in the same order as the companies.
            Assert.Equal(companies.Select(c => c.Code), configurations.Select(m => m.Company));
            Assert.All(configurations, m => Assert.True(m.Portal == "NEXT" && m.MarketplaceConfiguration == "DEFAULT"));
            // Row 3 is the third data row; column 8 holds its mark.
            Assert.Equal("SUCCESS", TestData.Mark("Companies", 3, 8));

            // Puts the marked copy in place of the workbook; after a second run the company count
            // must stay at three.
            File.Copy(TestData.Copy(), TestData.Workbook, true);
            new CompaniesLoader().Process(new StringWriter(), "Companies");
            Assert.Equal(3, TestData.All<Company>().Count);
        }

        [Fact]
        public void AHeaderWithABlankCellPutsTheMarksPastItsLastColumn()
        {
            TestData.Reset();
            // The third header cell is absent, but the data row still holds all eight values.
            // CountryCode therefore stays in column 7, and the mark is expected in column 8, past
            // the last column, not in the blank one.
            TestData.Write(TestData.Workbook, "Companies", new object[] { "Code", "Name", null, "VAT", "WantToDO", "Email", "Phone", "CountryCode" },
                new object[] { "ACME", "Acme Lda", "Acme", "PT500100200", "Buyer", "info@acme.pt", "912345678", "PT" });

            new CompaniesLoader().Process(new StringWriter(), "Companies");

            Assert.Equal("PT", TestData.Mark("Companies", 1, 7));
            Assert.Equal("SUCCESS", TestData.Mark("Companies", 1, 8));
        }

        [Fact]
        public void AValueThatDoesNotConvertMarksTheRowAndStoresNothing()
        {
            TestData.Reset();
            // Both is not a WantToDO value. The data row at zero-based index 1 is reported as row
            // 2 in the output.
            var output = Import(new object[] { "DELTA", "Delta", "Delta", "PT1", "Both" });

            Assert.Contains("[Both]", output);
            Assert.Contains("at row 2", output);
            Assert.Equal("ERROR", TestData.Mark("Companies", 1, 8));
            Assert.Empty(TestData.All<Company>());
        }

        [Fact]
        public void ARowWithNoWantToDOIsMarkedAndLeavesNothingStored()
        {
            TestData.Reset();
            // The row ends after Email, so WantToDO is absent, and neither the company nor a
            // marketplace configuration may be stored.
            Import(new object[] { "EPS", "Epsilon", "Eps", "PT2", null, "eps@eps.pt" });

            Assert.Equal("ERROR", TestData.Mark("Companies", 1, 8));
            Assert.Empty(TestData.All<Company>());
            Assert.Empty(TestData.All<CompanyMarketplaceConfigurations>());
        }

        [Fact]
        public void AStoredVatIsRejectedWhateverItsCase()
        {
            TestData.Reset();
            TestData.Company("ACME", "PT500100200");
            // The stored VAT is upper case and the imported one lower case, so the duplicate check
            // must ignore case and leave the single stored company.
            var output = Import(new object[] { "ACME2", "Acme Copy", "Acme2", "pt500100200", "Buyer" });

            Assert.Contains("VAT [pt500100200] already exists on Next Platform at row 2;", output);
            Assert.Equal("ERROR", TestData.Mark("Companies", 1, 8));
            Assert.Single(TestData.All<Company>());
        }

        [Fact]
        public void FixMarketplaceGivesAConfigurationOnlyToListedCompaniesWithout()
        {
            TestData.Reset();
            TestData.Company("ACME", "PT500100200");
            TestData.Company("BETA", "ESB123");
            // ACME already has its own configuration, Portal OTHER with OWN, and it must stay as
            // it is.
            new CompanyMarketplaceConfigurations { Company = "ACME", Portal = "OTHER", MarketplaceConfiguration = "OWN" }.Persist();
            // These fiscal ids differ from the stored VATs by surrounding spaces and by case, and
            // must still match both companies.
            TestData.Write(TestData.Workbook, "CompaniesFixMkt", new object[] { "Company Fiscal Id" }, new object[] { " pt500100200 " }, new object[] { "esb123" });

            var output = TestData.Run(tw => new CompaniesFixMarketplaceLoader().Process(tw, "CompaniesFixMkt"));

            // ACME's VAT is printed upper case among the companies that already have a
            // configuration. The save count is still 2, the two listed companies, yet only BETA
            // gains a DEFAULT configuration.
            Assert.Contains("Entities that already have marketplace:" + Environment.NewLine + "PT500100200", output);
            Assert.Contains("Begining to save 2 Companies...", output);
            Assert.Contains("Companies saved successfully [MARKETPLACE]", output);
            var configurations = TestData.All<CompanyMarketplaceConfigurations>();
            Assert.Equal(new[] { "ACME:OWN", "BETA:DEFAULT" }, configurations.Select(m => m.Company + ":" + m.MarketplaceConfiguration));
        }

        [Fact]
        public void FixMarketplaceWithNoKnownCompanyImportsNothing()
        {
            TestData.Reset();
            TestData.Write(TestData.Workbook, "CompaniesFixMkt", new object[] { "Company Fiscal Id" }, new object[] { "PT999" });

            // xUnit's Assert.Throws needs exactly System.Exception, not a subclass. PT999 matches
            // no stored company, so nothing is left to import.
            var error = Assert.Throws<Exception>(() => new CompaniesFixMarketplaceLoader().Process(new StringWriter(), "CompaniesFixMkt"));

            Assert.Equal("No data to import.", error.Message);
        }
    }
}
