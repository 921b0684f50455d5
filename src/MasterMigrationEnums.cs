/*
 * Declares the numeric codes for migration countries, sheet kinds and category types; every member
 * has an explicit value, so reordering members keeps their numbers.
 */
namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    public enum MigrationCountry
    {
        CZ = 0,
        PT = 1,
    }

    public enum SheetValues
    {
        Error = 0,
        Companies = 1,
        Users = 2,
        Financial = 3,
        Interests = 4,
        UsualSupplier = 5,
        CompaniesFixMkt = 6,
        UpdateCompanyContactLocation = 7,
    }

    public enum CategoryType
    {
        CPV = 0,
        VORCAT = 1,
        NIPEZ = 2,
        CPVSUP = 3,
    }
}
