/*
 * Console entry point that asks which migration sheet to load and runs the matching loader,
 * passing it a writer that logs to both the console and a file. Main reads and validates the
 * choice, dispatches to a single loader, reports the total time and closes the writer on every
 * path. CreateWriterInWorkingDirectory builds the file side of that writer.
 */
using System;
using System.Configuration;
using System.IO;

namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    class MasterMigration
    {

        static void Main()
        {
            // Output goes to the console and to a log file at once; the file name carries the time
            // to the second.
            TextWriter tw = new CustomTextWriter(Console.Out, CreateWriterInWorkingDirectory(string.Format("MasterMigration Extract Log {0}", DateTime.UtcNow.ToString("yyyy-MM-dd HH.mm.ss"))));

            // The menu numbers are what the user types. Loaders that take a sheet name receive the
            // chosen member's name as the worksheet name.
            tw.WriteLine("Sheets:");
            tw.WriteLine("1 = Companies");
            tw.WriteLine("2 = Users");
            tw.WriteLine("3 = Financial");
            tw.WriteLine("4 = Interests");
            tw.WriteLine("5 = Usual Suppliers");
            tw.WriteLine("6 = CompaniesFixMkt");
            tw.WriteLine("7 = UpdateCompanyContactLocation");
            tw.WriteLine();
            tw.WriteLine("Insert sheet number:");

            SheetValues choice;
            string input;
            while (true)
            {
                input = Console.ReadLine();
                if (input == null)
                {
                    // The input ended before a valid number: nothing is run.
                    tw.Close();
                    return;
                }
                // TryParse alone accepts any integer text as well as member names, so IsDefined is
                // needed to reject numbers that match no member.
                if (Enum.TryParse<SheetValues>(input, out choice) && Enum.IsDefined(typeof(SheetValues), choice))
                {
                    break;
                }
                // Written to the console only, so failed attempts do not reach the log file.
                Console.WriteLine("Enter a valid number.");
            }
            tw.WriteLine();

            try
            {
                DateTime startTime = DateTime.Now;
                // Each case brackets its loader with begin and finish lines, and every loader
                // writes to the same shared writer.
                switch (choice)
                {
                    case SheetValues.Companies:
                        tw.WriteLine(string.Format("#### Begining Companies Loader - {0} \n", DateTime.Now));
                        CompaniesLoader companiesLoader = new CompaniesLoader();
                        companiesLoader.Process(tw, choice.ToString());
                        tw.WriteLine(string.Format("#### Finished Companies Loader - {0} \n", DateTime.Now));
                        break;
                    case SheetValues.Users:
                        tw.WriteLine(string.Format("#### Begining Users Loader - {0} \n", DateTime.Now));
                        UsersLoader loaderData = new UsersLoader();
                        loaderData.Process(tw, choice.ToString());
                        tw.WriteLine(string.Format("#### Finished Users Loader - {0} \n", DateTime.Now));
                        break;
                    case SheetValues.Financial:
                        tw.WriteLine(string.Format("#### Begining Financial Loader - {0} \n", DateTime.Now));
                        var loader = new FinancialExctract();
                        loader.ExcelDataAccess(tw, choice.ToString());
                        tw.WriteLine(string.Format("#### Finished Financial Loader - {0} \n", DateTime.Now));
                        break;
                    case SheetValues.Interests:
                        tw.WriteLine(string.Format("#### Begining Interests Loader Data - {0} \n", DateTime.Now));
                        InterestsLoader interestsLoader = new InterestsLoader();
                        interestsLoader.Process(tw, choice.ToString());
                        tw.WriteLine(string.Format("#### Finished Interests Loader Data - {0} \n", DateTime.Now));
                        break;
                    case SheetValues.UsualSupplier:
                        tw.WriteLine(string.Format("#### Begining Usual Suppliers Loader Data - {0} \n", DateTime.Now));
                        UsualSuppliersLoader usualSuppliersLoader = new UsualSuppliersLoader();
                        // This loader and UpdateCompanyContactLocationLoader are called without a
                        // sheet name.
                        usualSuppliersLoader.Process(tw);
                        tw.WriteLine(string.Format("#### Finished Usual Suppliers Loader Data - {0} \n", DateTime.Now));
                        break;
                    case SheetValues.CompaniesFixMkt:
                        tw.WriteLine(string.Format("#### Begining Companies Fix Marketplace - {0} \n", DateTime.Now));
                        CompaniesFixMarketplaceLoader fixCompaniesMarketplaceLoader = new CompaniesFixMarketplaceLoader();
                        fixCompaniesMarketplaceLoader.Process(tw, choice.ToString());
                        tw.WriteLine(string.Format("#### Finished Companies Fix Marketplace - {0} \n", DateTime.Now));
                        break;
                    case SheetValues.UpdateCompanyContactLocation:
                        tw.WriteLine(string.Format("#### Begining Update Company Contact Location - {0} \n", DateTime.Now));
                        UpdateCompanyContactLocationLoader updateCompanyContactLocationLoader = new UpdateCompanyContactLocationLoader();
                        updateCompanyContactLocationLoader.Process(tw);
                        tw.WriteLine(string.Format("#### Finished Update Company Contact Location - {0} \n", DateTime.Now));
                        break;
                    default:
                        throw new Exception("Import selection not found.");
                }

                tw.WriteLine("Total time: {0}", DateTime.Now.Subtract(startTime));
            }
            catch (Exception e)
            {
                // Any exception a loader lets escape ends the run here, with its messages and
                // stack trace written to the log.
                tw.WriteLine("Import process aborted!");
                tw.WriteLine();
                tw.WriteLine(e.GetAllMessagesAndStackTrace());
            }
            finally
            {
                // Closing on every path flushes the log file.
                tw.Close();
            }

            // Waits for one more input line before the program exits.
            Console.ReadLine();
        }

        /// <summary>
        /// Creates the LogsDirectory folder if needed and returns a writer for fileName plus ".txt"
        /// inside it; a relative setting resolves against the current directory. An existing file
        /// with the same name is truncated rather than appended to.
        /// </summary>
        private static TextWriter CreateWriterInWorkingDirectory(string fileName)
        {
            string logsFolder = ConfigurationManager.AppSettings["LogsDirectory"];
            if (!Directory.Exists(logsFolder))
            {
                Directory.CreateDirectory(logsFolder);
            }
            string filePath = Path.Combine(logsFolder, fileName + ".txt");

            if (!File.Exists(filePath))
            {
                return File.CreateText(filePath);
            }
            else
            {
                return new StreamWriter(filePath, false);
            }

        }
    }
}
