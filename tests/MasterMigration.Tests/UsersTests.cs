/*
 * Checks two migration loaders against sheets built in the test. UsersLoader turns Users rows into
 * users with access, contact and pending company membership. UpdateCompanyContactLocationLoader
 * sets a company contact's country and region from Companies rows. Each test resets the store
 * through TestData, seeds companies, writes a sheet with its header prepended, runs the loader,
 * and then checks the returned text and the stored entities. The user tests cover whole-batch
 * rejection and rollback, and the location tests cover per-row marks read back with TestData.Mark
 * and the transaction logs.
 */
using System;
using System.IO;
using System.Linq;
using AlneDex.Database.Community.Migration.MasterMigration.Loading;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Users;
using Fenlalio.CommonLibrary.Entities.Logging;
using Xunit;

namespace MasterMigration.Tests
{
    public class UsersTests
    {
        /// <summary>
        /// Column order of the Users sheet; rows given to LoadUsers are positional against it, so a
        /// short row leaves the trailing columns, including Company Fiscal Id, absent.
        /// </summary>
        private static readonly object[] Header = { "Display Name", "User Name", "Password", "Office Phone", "Contact Email", "Address", "Country", "State", "Province", "ZIP-Code", "Company Fiscal Id" };

        /// <summary>
        /// Prepends Header to the rows, passes them to TestData.Write as the Users sheet of the
        /// test workbook, and returns the text produced while the loader processes that sheet.
        /// </summary>
        private static string LoadUsers(params object[][] rows)
        {
            TestData.Write(TestData.Workbook, "Users", new[] { Header }.Concat(rows).ToArray());
            return TestData.Run(tw => new UsersLoader().Process(tw, "Users"));
        }

        /// <summary>
        /// Same pattern for the Companies sheet with a fixed three-column header; this loader is
        /// not given a sheet name.
        /// </summary>
        private static string UpdateLocations(params object[][] rows)
        {
            TestData.Write(TestData.Workbook, "Companies", new[] { new object[] { "Code", "CountryCode", "NUTS" } }.Concat(rows).ToArray());
            return TestData.Run(tw => new UpdateCompanyContactLocationLoader().Process(tw));
        }

        [Fact]
        public void UsersAreStoredWithAccessContactAndMembershipAndBecomePrimaryContactOnlyWhereThereIsNone()
        {
            TestData.Reset();
            var acme = TestData.Company("ACME", "PT500100200");
            var beta = TestData.Company("BETA", "ESB123");
            // After Reset exactly one user exists, the one checked at the end with code SYSTEM, so
            // BETA already has a primary contact while ACME has none.
            beta.PrimaryContact = TestData.All<User>().Single();
            beta.Persist();

            // Ana's fiscal id is in lower case and still links to ACME, her phone is given as a
            // number, and Juan leaves phone and province empty.
            var output = LoadUsers(
                new object[] { "Ana Silva", "ana@acme.pt", "S3cret!", 221234567d, "ana@acme.pt", "Rua A 1", "PT", "Porto", "Porto", "4000-001", "pt500100200" },
                new object[] { "Juan Lopez", "juan@beta.es", "Clave1", null, "juan@beta.es", "Calle B 2", "ES", "Madrid", null, "28001", "ESB123" });

            Assert.Contains("Users To Load -> 2", output);
            Assert.Contains("Users Loaded 2", output);
            // Skip(1) drops the pre-existing user, leaving Ana then Juan in load order.
            var users = TestData.All<User>().Skip(1).ToList();
            Assert.Equal(new[] { "pt-PT", "es-ES" }, users.Select(u => u.CultureCode));
            Assert.Equal(new[] { "PT:ISO3166:1", "ES:ISO3166:1" }, users.Select(u => u.CountryCode + ":" + u.CountryNorm + ":" + u.CountryVersion));
            Assert.Equal("221234567|ana@acme.pt|Rua A 1|4000-001|Porto|Porto", string.Join("|", users[0].Contact.PhoneNumber, users[0].Contact.EmailAddress,
                users[0].Contact.StreetAddress, users[0].Contact.ZipCode, users[0].Contact.State, users[0].Contact.Province));
            var access = users[0].UsersAccess.Single();
            Assert.Equal("ana@acme.pt", access.UserName);
            // The stored password must not contain the plain text that was given.
            Assert.DoesNotContain("S3cret!", access.Password);
            Assert.Equal(new[] { acme.Id + ":" + users[0].Id, beta.Id + ":" + users[1].Id },
                TestData.All<Membership>().Select(m => m.CompanyId + ":" + m.UserId));
            Assert.All(TestData.All<Membership>(), m => Assert.Equal(MembershipStateEnum.Pending, m.State));
            var companies = TestData.All<Company>();
            // Only ACME, which had no primary contact, takes the new user; BETA keeps SYSTEM.
            Assert.Equal(users[0].Id, companies[0].PrimaryContact.Id);
            Assert.Equal("SYSTEM", companies[1].PrimaryContact.Code);
        }

        [Fact]
        public void AnyInvalidRowIsReportedAndNoUserIsCreated()
        {
            TestData.Reset();
            // Seeds Ana so that a later row with the same user name in another case counts as a
            // duplicate.
            LoadUsers(new object[] { "Ana", "ana@acme.pt", "pw", null, null, null, "PT" });

            // The first three rows fail for a missing password, a duplicate user name and an
            // unknown fiscal id; the fourth row is valid.
            var output = LoadUsers(new object[] { "Rui", "rui@x.pt", null, null, null, null, "PT" },
                new object[] { "Ana 2", "ANA@ACME.PT", "pw", null, null, null, "PT" },
                new object[] { "Xo", "xo@x.pt", "pw", null, null, null, "PT", null, null, null, "NOPE" },
                new object[] { "Ok", "ok@x.pt", "pw", null, null, null, "PT" });

            Assert.Contains("Mandatory Field Password is not filled rui@x.pt", output);
            Assert.Contains("UserName Already Exists ANA@ACME.PT", output);
            Assert.Contains("Company Doesn't Exist NOPE", output);
            Assert.Contains("Some error where detected with the users data to import", output);
            // Two users means SYSTEM plus the seeded Ana, so the valid Ok row was not stored
            // either.
            Assert.Equal(2, TestData.All<User>().Count);
        }

        [Fact]
        public void AnUnknownCountryOnALaterRowUndoesTheEarlierRows()
        {
            TestData.Reset();
            // The PT row is valid on its own; the FR row makes the whole load throw.
            var error = Assert.Throws<Exception>(() => LoadUsers(new object[] { "Rui", "rui@x.pt", "pw", null, null, null, "PT" },
                new object[] { "Zed", "zed@x.fr", "pw", null, null, null, "FR" }));

            Assert.Equal("Invalid country for user with name Zed", error.Message);
            // Only the pre-existing user remains, so Rui was not kept.
            Assert.Single(TestData.All<User>());
        }

        [Fact]
        public void AKnownRegionUpdatesTheContactAndLogsTheChange()
        {
            TestData.Reset();
            TestData.Company("ACME", "PT500100200");

            // The country column is ES while the region code is PT11; both are stored as given.
            UpdateLocations(new object[] { "ACME", "ES", "PT11" });

            var contact = TestData.All<Company>().Single().Contact;
            Assert.Equal("ES|PT11|NUTS|2021|Norte|PT11", string.Join("|", contact.CountryCode, contact.SelectedLocationCode,
                contact.SelectedLocationNorm, contact.SelectedLocationVersion, contact.Province, contact.SelectedLocation.Code));
            // The first data row is marked SUCCESS.
            Assert.Equal("SUCCESS", TestData.Mark("Companies", 1, 3));
            var log = TestData.All<BusinessTransactionLog>().Single();
            // OldValue is empty because the seeded contact had no selected location.
            Assert.Equal("LocationUpdate Company ACME | OldValue:  | NewValue: PT11", log.Description);
            Assert.Equal(BTResultEnum.Success, log.Result);
        }

        [Fact]
        public void AnUnknownCodeOrRegionIsMarkedAndStoresNothingOfTheContact()
        {
            TestData.Reset();
            TestData.Company("ACME", "PT500100200");

            var output = UpdateLocations(new object[] { "NOPE", "PT", "PT11" }, new object[] { "ACME", "ES", "XX99" });

            Assert.Contains("Company with code NOPE not found on line 2.", output);
            Assert.Contains("#CompanyCode ACME , #NUTSCode XX99 is not valid, please review line 3", output);
            Assert.Equal("ERROR", TestData.Mark("Companies", 1, 3));
            Assert.Equal("ERROR", TestData.Mark("Companies", 2, 3));
            // The country stays PT, so a row with a bad region stores neither its country nor its
            // region.
            Assert.Equal("PT", TestData.All<Company>().Single().Contact.CountryCode);
            // Only ACME, which exists, gets a log entry, and that entry records an error.
            Assert.Equal(BTResultEnum.Error, TestData.All<BusinessTransactionLog>().Single(l => l.Description == "ACME").Result);
        }
    }
}
