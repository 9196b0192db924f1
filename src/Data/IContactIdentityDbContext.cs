/*
 * Declares the database context that combines company and ASP.NET group data and adds the set of
 * rows linking contacts to groups.
 */
namespace Talrenia.AspNetCore.Security.ContactGroups.Data;

using System;
using Microsoft.AspNetCore.Identity;
using Talrenia.Common.EFCore;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;
using Talrenia.Company.Data;
using Talrenia.AspNetCore.Security.ContactGroups.Models;

public interface 
IContactIdentityDbContext<TKey,TIdentityKey> 
: ICompanyDbContext<TKey>, 
    IAspNetGroupsDbContext<TKey, TIdentityKey>
where TKey :  struct, IEquatable<TKey>
where TIdentityKey : IEquatable<TIdentityKey>
{
    /// <summary>
    /// Link rows pairing a contact key with a group key, read and rewritten per contact by
    /// BaseContactRoleGroupLogic.
    /// </summary>
    GenericDbSet<IContactRoleGroups<TKey,TIdentityKey>> ContactRoleGroups {get;}
}
