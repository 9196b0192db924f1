/*
 * Maps ASP.NET Core Identity role calls onto rows that link contacts to groups, so a user's roles
 * are the names of the groups its contact belongs to. The add, remove and list methods first look
 * for a contact whose UserID equals the user's Id, then for one whose IDContact matches that Id.
 * If neither is found, adding and removing do nothing and listing returns an empty list. Groups
 * and users are read through the base store's context, while contacts and link rows go through the
 * contact context held here. The membership check and the group member listing skip that lookup
 * and instead join contacts, links, groups and Users through UserID.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.Collections;
using System.Linq;
using Talrenia.AspNetCore.Security.AspNetGroups.Identity;
using Talrenia.AspNetCore.Security.AspNetGroups.Models;
using Talrenia.AspNetCore.Security.ContactGroups.Data;
using Talrenia.AspNetCore.Security.ContactGroups.Models;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.AspNetCore.Security.ContactGroups.Identity
{
    public class ContactUserGroupStoreBase<TKey,TUser,TRole> :
        UserGroupStoreBase<TKey, string, TUser, TRole>
        where TKey : struct, IEquatable<TKey>
        where TUser : IdentityUser<string>, new()
        where TRole : IdentityRole<string>
    {
        /// <summary>
        /// The same object passed to the base constructor, held under the contact interface so
        /// Contact and ContactRoleGroups can be reached.
        /// </summary>
        private IContactIdentityDbContext<TKey, string> db;

        public ContactUserGroupStoreBase(
            IContactIdentityDbContext<TKey, string> db,
            IdentityErrorDescriber describer
        ) : base(db, describer)
        {
            this.db = db;
        }

        public override async Task AddToRoleAsync( TUser user, string roleName, CancellationToken cancellationToken)
        {
            // First match: the contact tied to the login account through UserID; the null check
            // skips contacts that have no login.
            var contact = await db.Contact
            .Where(a => a.UserID != null && a.UserID.Equals(user.Id))
            .FirstOrDefaultAsync(cancellationToken);
            if (contact == null)
            {
                // Fallback for a user whose Id is a contact id rather than a login id.
                contact = await db.Contact
                .Where(a => a.IDContact.ToString().Equals(user.Id))
                .FirstOrDefaultAsync(cancellationToken);
            }
            if (contact != null) { 
                // The role name must equal a group Name exactly; an unknown role leaves the data
                // unchanged and raises no error.
                var group = await base.db.AspNetGroups.Where(a=>a.Name == roleName)
                    .FirstOrDefaultAsync(cancellationToken);
                if(group != null)
                {
                    // The lookup for an existing link keeps adding idempotent: a second call for
                    // the same contact and group saves nothing new.
                    var existRelation = await db.ContactRoleGroups.Where(crg=>crg.ContactID.Equals(contact.IDContact) && crg.AspNetGroupsID.Equals(group.Id)).FirstOrDefaultAsync(cancellationToken);
                    if (existRelation == null)
                    {
                        existRelation = db.ContactRoleGroups.New();
                        existRelation.ContactID = contact.IDContact;
                        existRelation.AspNetGroupsID = group.Id;
                        db.ContactRoleGroups.Add(existRelation);
                        // The change is saved at once, per call.
                        await db.SaveChangesAsync(cancellationToken);
                    }
                }
            }
        }

        public override async Task<IList<string>> GetRolesAsync( TUser user, CancellationToken cancellationToken)
        {
            var contact = await db.Contact
                .Where(a => a.UserID != null && a.UserID.Equals(user.Id))
                .FirstOrDefaultAsync(cancellationToken);
            if(contact == null)
            {
                contact = await db.Contact
                .Where(a => a.IDContact.ToString().Equals(user.Id))
                .FirstOrDefaultAsync(cancellationToken);
            }
            if (contact != null)
            {
                // Joins links to groups on AspNetGroupsID; Distinct folds duplicate links to one
                // group into a single name.
                return await db.ContactRoleGroups
                    .Join(base.db.AspNetGroups, crg => crg.AspNetGroupsID, g => g.Id, (crg, g) => new { crg, g })
                    .Where(a => a.crg.ContactID.Equals(contact.IDContact))
                    .Select(a => a.g.Name)
                    .Distinct()
                    .ToListAsync(cancellationToken);
            }
            // Returned when neither lookup finds a contact.
            return new List<string>();
        }

        public override async Task<IList<TUser>> GetUsersInRoleAsync(
            string roleName,
            CancellationToken cancellationToken)
        {
            // The inner joins keep only contacts whose UserID matches a Users row. The results are
            // new TUser objects with only Id and Email set: for example, contact 42 in group
            // "Admin" comes back with Id "42" and the contact's email, not as the stored Users
            // row.
            return await db.Contact
                .Join(db.ContactRoleGroups, c => c.IDContact, crg => crg.ContactID, (c, crg) => new { c, crg })
                .Join(
                    base.db.AspNetGroups,
                    o => o.crg.AspNetGroupsID,
                    g => g.Id,
                    (o, g) => new { o.c, o.crg, g }
                )
                .Join(base.db.Users, o => o.c.UserID, u => u.Id,
                    (o, u) => new { o.c, o.crg, o.g, u })
                .Where(a => a.g.Name == roleName)
                .Select(a => new TUser
                {
                    Id = a.c.IDContact.ToString(),
                    Email = a.c.EmailAddress
                })
                .Distinct()
                .ToListAsync(cancellationToken);
        }


        public override async Task<bool> IsInRoleAsync(
            TUser user,
            string roleName,
            CancellationToken cancellationToken)
        {
            // Matches the user only through the contact's UserID joined to Users, with no
            // IDContact fallback. The result is true when at least one link to a group with this
            // name exists.
            return await db.Contact
                .Join(db.ContactRoleGroups, c => c.IDContact, crg => crg.ContactID, (c, crg) => new { c, crg })
                .Join(
                    base.db.AspNetGroups,
                    o => o.crg.AspNetGroupsID,
                    g => g.Id,
                    (o, g) => new { o.c, o.crg, g }
                )
                .Join(base.db.Users, o => o.c.UserID, u => u.Id,
                    (o, u) => new { o.c, o.crg, o.g, u })
                .Where(a =>
                    a.g.Name == roleName &&
                    a.u.Id.Equals(user.Id)
                )
                .Select(a => a.g).AnyAsync(cancellationToken);
        }

        public override async Task RemoveFromRoleAsync(
            TUser user, string roleName,
            CancellationToken cancellationToken
        )
        {
            var contact = await db.Contact
            .Where(a => a.UserID != null && a.UserID.Equals(user.Id))
            .FirstOrDefaultAsync(cancellationToken);
            if (contact == null)
            {
                contact = await db.Contact
                .Where(a => a.IDContact.ToString().Equals(user.Id))
                .FirstOrDefaultAsync(cancellationToken);
            }
            if (contact != null) { 
                var group = await base.db.AspNetGroups
                    .Where(a => a.Name == roleName)
                    .FirstOrDefaultAsync(cancellationToken);
                if(group != null){
                    // Finds the single link for this contact and group. A missing contact, group
                    // or link leaves the data untouched.
                    var existRelation = await db.ContactRoleGroups.Where(crg=>crg.ContactID.Equals(contact.IDContact) && crg.AspNetGroupsID.Equals(group.Id)).FirstOrDefaultAsync(cancellationToken);
                    if (existRelation != null) // exite ya la variable
                    {
                        db.ContactRoleGroups.Remove(existRelation);
                        await db.SaveChangesAsync(cancellationToken);
                    }
                }
                
            }
        }
    }
}
