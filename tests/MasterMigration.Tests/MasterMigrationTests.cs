/*
 * Runs the migration program's console menu and checks its log writer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AlneDex.Database.Community.Migration.MasterMigration.Loading;
using Xunit;

namespace MasterMigration.Tests
{
    public class MasterMigrationTests
    {
        [Fact]
        public void MenuRejectsInvalidChoicesAndReportsAFailedJobInConsoleAndLog()
        {
            TestData.Reset();
            // Main is static and non-public on the MasterMigration type in CompaniesLoader's
            // namespace, so it is found and invoked through reflection.
            var main = typeof(CompaniesLoader).Assembly.GetType(typeof(CompaniesLoader).Namespace + ".MasterMigration")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

            // 9 and abc are each rejected, then 1 starts the Companies loader, which aborts
            // because Reset left no workbook.
            var text = TestData.WithConsole("9\nabc\n1\n\n", () => main.Invoke(null, null));

            Assert.Contains("7 = UpdateCompanyContactLocation", text);
            Assert.Equal(2, text.Split("Enter a valid number.").Length - 1);
            Assert.Contains("Import process aborted!", text);
            Assert.Contains("ExcelFilePath + ExcelFileName not found.", text);
            // Reset emptied logs, so the newest file there is this run's log.
            var log = Directory.GetFiles("logs", "MasterMigration Extract Log *.txt").OrderBy(f => File.GetLastWriteTimeUtc(f)).Last();
            var logText = File.ReadAllText(log);
            Assert.Contains("#### Begining Companies Loader", logText);
            Assert.Contains("ExcelFilePath + ExcelFileName not found.", logText);
        }

        [Fact]
        public void DisposingTheLogWriterClosesTheWrappedWriters()
        {
            var log = new StringWriter();
            using (var tw = new CustomTextWriter(log))
            {
                tw.WriteLine("line");
            }

            // A disposed StringWriter throws on Write, which shows that disposing the wrapper
            // disposed it.
            Assert.Throws<ObjectDisposedException>(() => log.Write("after"));
        }
    }
}
