/*
 * Creates user accounts from the rows of a named sheet in the configured Excel workbook.
 * LoadFromExcel finds the header columns and stores their indexes in instance fields, which
 * ValidateUsers and Process then use to read each row array, so it has to run first. ValidateUsers
 * checks every row against stored users and companies and reports each problem it finds. Only when
 * no problem is found does Process build a User with a local UserAccess and a Contact for each row
 * and persist it. All rows run inside one TransactionScope, and each row also has its own business
 * transaction. A user with a company fiscal id is also linked to that company through a pending
 * membership.
 */
using Aspose.Cells;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Common;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Common;
using AlneDex.Entities.Community.Users;
using AlneDex.ReferenceData.Entities.Client;
using AlneDex.ReferenceData.Entities.Client.Helpers;
using System.Configuration;
using System.IO;
using System.Transactions;
using Fenlalio.CommonLibrary.Caching;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.ReferenceData.Entities.Core;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    public class UsersLoader
    {
        /// <summary>
        /// Each index starts at -1 and is filled by LoadFromExcel. Unlike in the company loader,
        /// these indexes belong to the instance.
        /// </summary>
        private int IDX_DISPLAY_NAME = -1;
        private int IDX_USER_NAME = -1;
        private int IDX_PASSWORD = -1;
        private int IDX_OFFICE_PHONE = -1;
        private int IDX_CONTACT_EMAIL = -1;
        private int IDX_ADDRESS = -1;
        private int IDX_COUNTRY = -1;
        private int IDX_STATE = -1;
        private int IDX_PROVINCE = -1;
        private int IDX_ZIP_CODE = -1;
        private int IDX_COMPANY_FISCAL_ID = -1;

        /// <summary>
        /// Exact header texts searched for in the sheet to find each column.
        /// </summary>
        private const String DISPLAY_NAME = "Display Name";
        private const String USER_NAME = "User Name";
        private const String PASSWORD = "Password";
        private const String OFFICE_PHONE = "Office Phone";
        private const String CONTACT_EMAIL = "Contact Email";
        private const string ADDRESS = "Address";
        private const String COUNTRY = "Country";
        private const String STATE = "State";
        private const String PROVINCE = "Province";
        private const String ZIP_CODE = "ZIP-Code";
        private const String COMPANY_FISCAL_ID = "Company Fiscal Id";

        public void Process(TextWriter tw, String sheetName)
        {
            // The whole sheet is read into memory before validation or any write takes place.
            var usersToLoad = LoadFromExcel(Path.Combine(ConfigurationManager.AppSettings["ExcelFilePath"], ConfigurationManager.AppSettings["ExcelFileName"]), sheetName);
            tw.WriteLine(String.Format("Users To Load -> {0}", usersToLoad.Count));
            // Validation covers all rows before anything is written, so a single bad row prevents
            // the whole load.
            if(ValidateUsers(usersToLoad, tw))
            {
                // Every created user gets this time zone id, regardless of country.
                string gmtTimeZone = "GMT Standard Time";
                if (usersToLoad != null && usersToLoad.Count > 0)
                {
                    // One ambient transaction covers all rows. Complete is only called after the
                    // loop, so an exception from any row leaves the method without it and the
                    // scope rolls back on dispose.
                    using (var trans = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
                    {
                        int countLoaded = 0;
                        foreach (var item in usersToLoad)
                        {
                            var user = new User();
                            user.DefaultMarketplaceConfiguration = ConfigurationManager.AppSettings["DefaultMarketplaceConfiguration"];
                            user.UsersAccess = new EntityList<UserAccess>();
                            // Language and culture both come from the country cell; for example,
                            // ES gives es-ES for both.
                            user.LanguageCode = user.CultureCode = parseCountryToCulture(item[IDX_COUNTRY]);
                            user.DisplayName = item[IDX_DISPLAY_NAME];
                            // An unknown country code throws, which abandons the whole transaction
                            // scope.
                            LocationRefData countryLocationReference = GetByCountryCode(item[IDX_COUNTRY]);
                            if (countryLocationReference == null)
                            {
                                throw new Exception(string.Format("Invalid country for user with name {0}", user.DisplayName));
                            }
                            user.CountryCode = countryLocationReference.Code;
                            user.CountryVersion = countryLocationReference.Version;
                            user.CountryNorm = countryLocationReference.Norm;
                            user.TimeZoneRefDataCode = gmtTimeZone;
                            var userAccess = new UserAccess();
                            userAccess.UserName = item[IDX_USER_NAME];
                            // Only the hash of the sheet password is stored on the access record.
                            userAccess.Password = SignatureHelper.PasswordHash(item[IDX_PASSWORD]);
                            userAccess.IsConfirmed = true;
                            userAccess.ActivationState = BaseStateEnum.Active;
                            userAccess.AccessType = AccessTypesEnum.Local;
                            user.UsersAccess.Add(userAccess);
                            user.ActivationState = BaseStateEnum.Active;
                            var contact = new Contact();
                            // Blank cells were stored as null by LoadFromExcel, so these checks
                            // leave the matching contact fields at their defaults.
                            if (item[IDX_OFFICE_PHONE] != null)
                            {
                                contact.PhoneNumber = item[IDX_OFFICE_PHONE];
                            }
                            if (item[IDX_CONTACT_EMAIL] != null)
                            {
                                contact.EmailAddress = item[IDX_CONTACT_EMAIL];
                            }
                            if (item[IDX_ADDRESS] != null)
                            {
                                contact.StreetAddress = item[IDX_ADDRESS];
                            }
                            if (item[IDX_ZIP_CODE] != null)
                            {
                                contact.ZipCode = item[IDX_ZIP_CODE];
                            }
                            if (item[IDX_STATE] != null)
                            {
                                contact.State = item[IDX_STATE];
                            }
                            if (item[IDX_PROVINCE] != null)
                            {
                                contact.Province = item[IDX_PROVINCE];
                            }
                            user.Contact = contact;

                            // Security fields are set to empty strings instead of being left
                            // unset.
                            user.Contact.SecuritySMSNumber = "";
                            user.SecurityAnswer = "";
                            user.SecurityQuestion = "";
                            var operationName = typeof(UsersLoader).FullName;

                            var appInfo = new ApplicationInfo
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            };
                            using (var bt = new BusinessTransaction(operationName, appInfo, new SessionInfo
                            {
                                ResponsibleUser = CommonSettings.SystemUserCode,
                                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                CultureCode = CultureInfo.CurrentCulture.Name
                            }, new ProcessInfo()))
                            {

                                // Validation only compared rows against stored users, not against
                                // each other, so the name is checked again here. When a match
                                // exists the row is reported and skipped rather than aborting the
                                // load.
                                var lista = UserAccess.Repository.GetUserAccessByUserName(userAccess.UserName);
                                if (lista == null || lista.Count <= 0)
                                {
                                    // Persisted before the membership so that user.Id is available
                                    // for it.
                                    user.Persist();
                                    countLoaded += 1;
                                    if (!string.IsNullOrEmpty(item[IDX_COMPANY_FISCAL_ID]))
                                    {
                                        // When several companies share the fiscal id, only the
                                        // first one returned is used.
                                        var companyList = Company.Repository.GetCompanyByVAT(item[IDX_COMPANY_FISCAL_ID]);
                                        if (companyList != null && companyList.Count > 0)
                                        {
                                            var membership = new Membership()
                                            {
                                                CompanyId = companyList[0].Id,
                                                UserId = user.Id,
                                                State = MembershipStateEnum.Pending
                                            };
                                            membership.Persist();
                                            // The new user becomes primary contact only when the
                                            // company has none yet.
                                            if (companyList[0].PrimaryContact == null)
                                            {
                                                companyList[0].PrimaryContact = user;
                                                companyList[0].Persist();
                                            }
                                        }
                                        else
                                        {
                                            // Repeats the validation check; throwing here abandons
                                            // every user in the scope.
                                            throw new Exception(string.Format("Company Doesn't Exist {0}", item[IDX_COMPANY_FISCAL_ID]));
                                        }
                                    }
                                }
                                else
                                {
                                    tw.WriteLine("UserName Already Exists {0}", userAccess.UserName);
                                }
                            }
                        }
                        // The count excludes rows skipped because of an existing user name.
                        tw.WriteLine("Users Loaded {0}", countLoaded);
                        trans.Complete();
                    }
                }
            }
            else
            {
                // Validation already wrote the specific problems to tw, and nothing was persisted.
                tw.WriteLine("Some error where detected with the users data to import");
            }
        }

        /// <summary>
        /// Keeps checking after a failure so that every problem across all rows is written to tw.
        /// Returns true for a null or empty list.
        /// </summary>
        private bool ValidateUsers(List<string[]> usersToLoad, TextWriter tw)
        {
            bool res = true;
            if (usersToLoad != null && usersToLoad.Count > 0)
            {
                foreach (var item in usersToLoad)
                {
                    var userName = item[IDX_USER_NAME];
                    var companyFiscalId = item[IDX_COMPANY_FISCAL_ID];
                    // A null password is normalised to empty so that the mandatory check below
                    // catches it.
                    var password = !string.IsNullOrEmpty(item[IDX_PASSWORD])?item[IDX_PASSWORD]:string.Empty;
                    var lista = UserAccess.Repository.GetUserAccessByUserName(userName);
                    if (lista != null && lista.Count > 0)
                    {
                        tw.WriteLine("UserName Already Exists {0}", userName);
                        res = false;
                    }
                    if (!string.IsNullOrEmpty(companyFiscalId))
                    {
                        var companyList = Company.Repository.GetCompanyByVAT(companyFiscalId);
                        if (companyList == null || companyList.Count == 0)
                        {
                            tw.WriteLine("Company Doesn't Exist {0}", companyFiscalId);
                            res = false;
                        }
                    }
                    if (string.IsNullOrEmpty(password))
                    {
                        tw.WriteLine("Mandatory Field Password is not filled {0}", userName);
                        res = false;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Maps the country cell to a culture name using case-sensitive matching. Blank, unlisted
        /// or lowercase values, such as "FR" or "us", fall back to pt-PT.
        /// </summary>
        private static string parseCountryToCulture(string countryStr)
        {
            if (string.IsNullOrWhiteSpace(countryStr))
            {
                return "pt-PT";
            }
            switch (countryStr)
            {
                case "US":
                case "EN":
                    {
                        return "en-US";
                    }
                case "ES":
                case "AD":
                    {
                        return "es-ES";
                    }
                case "PT":
                    {
                        return "pt-PT";
                    }
            }
            return "pt-PT";
        }

        /// <summary>
        /// Opens the workbook and finds each header within the used range. It then copies rows from
        /// index 1 onward as string arrays sized to the rightmost header column found.
        /// </summary>
        private List<string[]> LoadFromExcel(string filePath, string sheetName)
        {
            var workbook = new Workbook(filePath);
            var users = new List<string[]>();

            var mainSheet = workbook.Worksheets[sheetName];
            var ca = new CellArea
            {
                StartRow = 0,
                StartColumn = 0,
                EndRow = mainSheet.Cells.MaxDataRow + 1,
                EndColumn = mainSheet.Cells.MaxDataColumn + 1
            };
            var cell = mainSheet.Cells.FindString(DISPLAY_NAME, null, ca);
            // Tracks the rightmost header column, so each row array holds exactly the cells up to
            // it.
            var highestColumn = 0;
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_DISPLAY_NAME = cell.Column;
                if (IDX_DISPLAY_NAME > highestColumn)
                {
                    highestColumn = IDX_DISPLAY_NAME;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", DISPLAY_NAME));

            cell = mainSheet.Cells.FindString(USER_NAME, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_USER_NAME = cell.Column;
                if (IDX_USER_NAME > highestColumn)
                {
                    highestColumn = IDX_USER_NAME;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", USER_NAME));

            cell = mainSheet.Cells.FindString(PASSWORD, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_PASSWORD = cell.Column;
                if (IDX_PASSWORD > highestColumn)
                {
                    highestColumn = IDX_PASSWORD;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", PASSWORD));

            cell = mainSheet.Cells.FindString(OFFICE_PHONE, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_OFFICE_PHONE = cell.Column;
                if (IDX_OFFICE_PHONE > highestColumn)
                {
                    highestColumn = IDX_OFFICE_PHONE;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", OFFICE_PHONE));

            cell = mainSheet.Cells.FindString(CONTACT_EMAIL, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_CONTACT_EMAIL = cell.Column;
                if (IDX_CONTACT_EMAIL > highestColumn)
                {
                    highestColumn = IDX_CONTACT_EMAIL;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", CONTACT_EMAIL));

            cell = mainSheet.Cells.FindString(ADDRESS, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_ADDRESS = cell.Column;
                if (IDX_ADDRESS > highestColumn)
                {
                    highestColumn = IDX_ADDRESS;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", ADDRESS));

            cell = mainSheet.Cells.FindString(COUNTRY, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_COUNTRY = cell.Column;
                if (IDX_COUNTRY > highestColumn)
                {
                    highestColumn = IDX_COUNTRY;
                }
            }

            cell = mainSheet.Cells.FindString(STATE, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_STATE = cell.Column;
                if (IDX_STATE > highestColumn)
                {
                    highestColumn = IDX_STATE;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", STATE));

            cell = mainSheet.Cells.FindString(PROVINCE, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_PROVINCE = cell.Column;
                if (IDX_PROVINCE > highestColumn)
                {
                    highestColumn = IDX_PROVINCE;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", PROVINCE));

            cell = mainSheet.Cells.FindString(ZIP_CODE, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_ZIP_CODE = cell.Column;
                if (IDX_ZIP_CODE > highestColumn)
                {
                    highestColumn = IDX_ZIP_CODE;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", ZIP_CODE));

            cell = mainSheet.Cells.FindString(COMPANY_FISCAL_ID, null, ca);
            if (cell != null && cell.Row < ca.EndRow)
            {
                IDX_COMPANY_FISCAL_ID = cell.Column;
                if (IDX_COMPANY_FISCAL_ID > highestColumn)
                {
                    highestColumn = IDX_COMPANY_FISCAL_ID;
                }
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", COMPANY_FISCAL_ID));

            // Because this is a do-while, row 1 is read even when the sheet has only a header row.
            int i = 1;
            do
            {
                String[] cols = new String[highestColumn + 1];
                bool rowEmpty = true;
                for (var x = 0; x < cols.Length; x++)
                {
                    rowEmpty = false;
                    var cel = mainSheet.Cells[i, x];
                    var value = cel.Value != null ? cel.Value.ToString() : null;
                    // A row is treated as empty, and dropped, only when its column-0 cell has no
                    // value. A kept row may still contain nulls in later columns.
                    if (value == null && x == 0)
                    {
                        rowEmpty = true;
                        break;
                    }
                    cols[x] = value;
                }
                if (!rowEmpty)
                {
                    users.Add(cols);
                }
                i++;
            } while (i <= mainSheet.Cells.MaxRow);
            return users;
        }

        /// <summary>
        /// Runs the cache lookup inside a business transaction under the system session. Process
        /// treats a null result as an invalid country.
        /// </summary>
        public LocationRefData GetByCountryCode(String countryCode)
        {
            LocationRefData locationRefData = null;
            var operationName = typeof(UsersLoader).FullName;
            var appInfo = new ApplicationInfo
            {
                ClientApplicationName = CommonSettings.ApplicationName,
                ClientApplicationDateTime = DateTime.UtcNow
            };
            using (var bt = new BusinessTransaction(operationName, appInfo, new SessionInfo
            {
                ResponsibleUser = CommonSettings.SystemUserCode,
                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                CultureCode = CultureInfo.CurrentCulture.Name
            }, new ProcessInfo()))
            {
                locationRefData = LocationRefDataCache.Instance.GetByCountryCode(countryCode);
            }
            return locationRefData;
        }
    }
}
