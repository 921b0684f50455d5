// Stand-in for the platform entities (AlneDex.Entities.Community): users, their accesses and
// memberships, and interests, over the JSON store.
using System;
using System.Linq;
using AlneDex.Entities.Community.Common;
using Fenlalio.CommonLibrary.Data;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Common;

namespace AlneDex.Entities.Community.Users
{
    public class UserGenerated : BaseEntity
    {
        public static readonly UserRepository Repository = new UserRepository();
    }

    public class User : UserGenerated
    {
        public string Code { get; set; }
        public string DisplayName { get; set; }
        public string LanguageCode { get; set; }
        public string CultureCode { get; set; }
        public string CountryCode { get; set; }
        public string CountryVersion { get; set; }
        public string CountryNorm { get; set; }
        public string TimeZoneRefDataCode { get; set; }
        public BaseStateEnum ActivationState { get; set; }
        public string DefaultMarketplaceConfiguration { get; set; }
        public string SecurityQuestion { get; set; }
        public string SecurityAnswer { get; set; }
        public Contact Contact { get; set; }
        public EntityList<UserAccess> UsersAccess { get; set; }
    }

    public class UserRepository : BaseRepository<User>
    {
        /// <summary>
        /// The user with that code, or null.
        /// </summary>
        public User GetUserIdByCode(string code)
        {
            return Where(u => u.Code == code).FirstOrDefault();
        }
    }

    public class UserAccess : BaseEntity
    {
        public static readonly UserAccessRepository Repository = new UserAccessRepository();

        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsConfirmed { get; set; }
        public BaseStateEnum ActivationState { get; set; }
        public AccessTypesEnum AccessType { get; set; }
    }

    public class UserAccessRepository
    {
        /// <summary>
        /// Every user's accesses with that user name, ignoring case.
        /// </summary>
        public EntityList<UserAccess> GetUserAccessByUserName(string userName)
        {
            var result = new EntityList<UserAccess>();
            result.AddRange(Store.Query<User>(u => u.UsersAccess != null).SelectMany(u => u.UsersAccess)
                .Where(a => string.Equals(a.UserName, userName, StringComparison.OrdinalIgnoreCase)));
            return result;
        }
    }

    public enum AccessTypesEnum
    {
        Local,
    }

    public class Membership : BaseEntity
    {
        public int CompanyId { get; set; }
        public int UserId { get; set; }
        public MembershipStateEnum State { get; set; }
    }

    public enum MembershipStateEnum
    {
        Pending,
    }
}

namespace AlneDex.Entities.Community.Interests
{
    public class Interest : BaseEntity
    {
        public static readonly BaseRepository<Interest> Repository = new BaseRepository<Interest>();

        public int OwnerId { get; set; }
        public string Reference { get; set; }
        public string Title { get; set; }
        public InterestScopeEnum Scope { get; set; }
        public int CreatedById { get; set; }
        public BaseStateEnum ActivationState { get; set; }
        public EntityList<InterestCategoryRefData> ManuallyIntroducedCategories { get; set; }
        public bool ByValue { get; set; }
        public bool ByMarket { get; set; }
        public bool ByBusinessProcess { get; set; }
        public bool ByArea { get; set; }
        public bool ByBuyer { get; set; }
        public bool AccessedByAllUsers { get; set; }
    }

    public enum InterestScopeEnum
    {
        Private,
        Public,
    }

    public class InterestCategoryRefData
    {
        public string InterestCategoryCode { get; set; }
        public string InterestCategoryVersion { get; set; }
        public string InterestCategoryNorm { get; set; }
        public string InterestCategoryTypeCode { get; set; }
    }
}
