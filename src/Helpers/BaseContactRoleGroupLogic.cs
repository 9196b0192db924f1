/*
 * Maps company contacts to ASP.NET groups through link rows in ContactRoleGroups, with group keys
 * fixed to string. GetGroupsQuery joins those rows to AspNetGroups for group names, GetGroupIds
 * reads one contact's group keys, and SaveGroups diffs stored rows against a requested list and
 * saves once. Members are virtual so subclasses can replace them.
 */
namespace Talrenia.AspNetCore.Security.ContactGroups.Helpers;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talrenia.Company.Helpers;
using Talrenia.Common.Models;
using Talrenia.AspNetCore.Security.ContactGroups.Data;
using Talrenia.AspNetCore.Security.ContactGroups.Models;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

public class BaseContactRoleGroupLogic<TKey, TUser> : IContactRoleLogic<TKey, string>
where TKey : struct, IEquatable<TKey>
where TUser : IdentityUser<string>, new()
{
    private readonly IContactIdentityDbContext<TKey, string> db;
    private readonly UserManager<TUser> userManager;

    public virtual bool RequireAspNetUser {get => false;}

    public BaseContactRoleGroupLogic(
        IContactIdentityDbContext<TKey, string> db,
        UserManager<TUser> userManager
    ){
        this.db = db;
        this.userManager = userManager;
    }

    


    /// <summary>
    /// Inner join, so link rows with no matching group are dropped; nothing runs until the caller
    /// enumerates the query.
    /// </summary>
    public virtual IQueryable<IContactGroup<TKey, string>> GetGroupsQuery () => 
        this.db.ContactRoleGroups
        .Join(
            this.db.AspNetGroups,
            a => a.AspNetGroupsID,
            b => b.Id,
            (a, b) => new ContactGroup<TKey, string>(){
                ContactID =  a.ContactID,
                AspNetGroupsID = b.Id,
                GroupName = b.Name
            }
        );

    /// <summary>
    /// Yields an empty list when the contact has no link rows.
    /// </summary>
    public virtual async Task<List<string>> GetGroupIds(IContact<TKey> contact)
    {
        ArgumentNullException.ThrowIfNull(contact, nameof(contact));

        return await this.db.ContactRoleGroups
        .Where(a => a.ContactID.Equals(contact.IDContact))
        .Select(a => a.AspNetGroupsID)
        .ToListAsync();
    }

    public virtual async Task<SaveRolesResult> SaveGroups(
        IContact<TKey> contact,
        List<string> GroupIds
    )
    {
        ArgumentNullException.ThrowIfNull(contact, nameof(contact));
        ArgumentNullException.ThrowIfNull(GroupIds, nameof(GroupIds));
        GroupIds = GroupIds ?? new List<string>();
        
        // Current links are loaded first so only changed rows are touched.
        var existing = await this.db.ContactRoleGroups
            .Where(a => a.ContactID.Equals(contact.IDContact))
            .ToListAsync();

        // Example: stored {A, B}, requested {B, C} removes A, adds C, keeps B; an empty request
        // removes every link.
        List<IContactRoleGroups<TKey, string>> toRemove = existing
            .Where(a => !GroupIds.Contains(a.AspNetGroupsID))
            .ToList();

        // An unstored id repeated in GroupIds adds one row per occurrence.
        List<string> toAdd = GroupIds
            .Where(a => 
                !existing.Select(b => b.AspNetGroupsID).Contains(a)
            ).ToList();

        //Remove
        this.db.ContactRoleGroups.RemoveRange(toRemove);

        foreach(string id in toAdd)
        {
            var item = this.db.ContactRoleGroups.New();
            item.ContactID = contact.IDContact;
            item.AspNetGroupsID = id;
            this.db.ContactRoleGroups.Add(item);
        }

        // Removals and additions are saved together; a failure throws rather than returning a
        // result.
        await this.db.SaveChangesAsync();

        return new SaveRolesResult { Succeeded = true };
    }


}
