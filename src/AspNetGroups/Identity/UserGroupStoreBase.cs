namespace Talrenia.AspNetCore.Security.AspNetGroups.Identity;

using System;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;

/// <summary>
/// An ASP.NET Core Identity user store on EF Core whose context is also an AspNetGroups context,
/// so subclasses can answer role calls from groups.
/// </summary>
public class UserGroupStoreBase<TKey, TIdentityKey, TUser, TRole> :
    UserStore<TUser, TRole, DbContext, TIdentityKey>
where TKey : struct, IEquatable<TKey>
where TIdentityKey : IEquatable<TIdentityKey>
where TUser : IdentityUser<TIdentityKey>, new()
where TRole : IdentityRole<TIdentityKey>
{
    protected IAspNetGroupsDbContext<TKey, TIdentityKey> db;

    public UserGroupStoreBase(IAspNetGroupsDbContext<TKey, TIdentityKey> db, IdentityErrorDescriber describer)
        : base((DbContext)db, describer)
    {
        this.db = db;
    }
}
