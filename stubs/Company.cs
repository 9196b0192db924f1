// Stand-in for the maker's Talrenia.Company library: only the members this product calls.
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Company.Data
{
    public interface ICompanyDbContext<TKey> where TKey : struct, IEquatable<TKey>
    {
        GenericDbSet<IContact<TKey>> Contact { get; }
    }
}

namespace Talrenia.Company.Helpers
{
    public interface IContactGroup<TKey, TIdentityKey>
    {
        TKey ContactID { get; set; }
        TIdentityKey AspNetGroupsID { get; set; }
        string GroupName { get; set; }
    }

    public class ContactGroup<TKey, TIdentityKey> : IContactGroup<TKey, TIdentityKey>
    {
        public TKey ContactID { get; set; }
        public TIdentityKey AspNetGroupsID { get; set; }
        public string GroupName { get; set; }
    }

    public class SaveRolesResult
    {
        public bool Succeeded { get; set; }
    }

    public interface IContactRoleLogic<TKey, TIdentityKey> where TKey : struct, IEquatable<TKey>
    {
        bool RequireAspNetUser { get; }
        IQueryable<IContactGroup<TKey, TIdentityKey>> GetGroupsQuery();
        Task<List<TIdentityKey>> GetGroupIds(IContact<TKey> contact);
        Task<SaveRolesResult> SaveGroups(IContact<TKey> contact, List<TIdentityKey> GroupIds);
    }
}
