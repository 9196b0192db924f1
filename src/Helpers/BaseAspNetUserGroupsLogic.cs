/*
 * Maps contacts to ASP.NET Identity user groups through each contact's UserID. GetGroupsQuery
 * joins user-group links to groups and to contacts, yielding one contact/group row per link.
 * GetGroupIds reads one user's links and SaveGroups rewrites them. SaveGroups compares the stored
 * links with the requested ids and commits the removals and additions in a single SaveChangesAsync
 * call.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Talrenia.AspNetCore.Security.ContactGroups.Data;
using Talrenia.Common.Models;
using Talrenia.Company.Helpers;

namespace Talrenia.AspNetCore.Security.ContactGroups.Helpers;

public class BaseAspNetUserGroupsLogic<TKey, TUser> : IContactRoleLogic<TKey, string>
      where TKey : struct, IEquatable<TKey>
      where TUser : IdentityUser<string>, new() {
   private readonly IContactIdentityDbContext<TKey, string> db;
   private readonly UserManager<TUser> userManager;


   public virtual bool RequireAspNetUser => true;

   public BaseAspNetUserGroupsLogic(IContactIdentityDbContext<TKey, string> db, UserManager<TUser> userManager) {
      this.db = db;
      this.userManager = userManager;
   }

   /// <summary>
   /// Both joins are inner joins, so a link whose group or contact row is absent yields no row; the
   /// query runs only when enumerated.
   /// </summary>
   public virtual IQueryable<IContactGroup<TKey, string>> GetGroupsQuery() {
      return db.AspNetUserGroups.Join(db.AspNetGroups,
                                       a => a.GroupId,
                                       b => b.Id,
                                       (a, b) => new { a, b })
                .Join(db.Contact,
                      x => x.a.UserId,
                      c => c.UserID,
                      (x, c) => new ContactGroup<TKey, string> {
                         ContactID = c.IDContact,
                         AspNetGroupsID = x.b.Id,
                         GroupName = x.b.Name
                      });
   }

   public virtual async Task<List<string>> GetGroupIds(IContact<TKey> contact) {
      ArgumentNullException.ThrowIfNull(contact, "contact");
      // A contact with no linked user has no groups, so an empty list comes back without querying.
      if (contact.UserID is null) {
         return new();
      }

      return await db.AspNetUserGroups
                          .Where(a => a.UserId.Equals(contact.UserID))
                          .Select(a => a.GroupId)
                          .ToListAsync();
   }

   public virtual async Task<SaveRolesResult> SaveGroups(IContact<TKey> contact, List<string> GroupIds) {
      ArgumentNullException.ThrowIfNull(contact, "contact");
      ArgumentNullException.ThrowIfNull(GroupIds, "GroupIds");

      // Unlike GetGroupIds, saving needs a user to attach the links to.
      if (contact.UserID is null) {
         throw new InvalidOperationException("Contact.UserID must be set to save groups.");
      }

      GroupIds = GroupIds ?? new();


      var existing = await db.AspNetUserGroups
                             .Where(a => a.UserId.Equals(contact.UserID))
                             .ToListAsync();
      // Example: stored A,B and requested B,C gives deleted A and added C, while B is left
      // untouched.
      var deleted = existing.Where(a => !GroupIds.Contains(a.GroupId)).ToList();
      var added = GroupIds.Where(a => !existing.Select(b => b.GroupId).Contains(a)).ToList();

      db.AspNetUserGroups.RemoveRange(deleted);

      foreach (var groupId in added) {
         var userGroup = db.AspNetUserGroups.New();
         userGroup.UserId = contact.UserID;
         userGroup.GroupId = groupId;
         db.AspNetUserGroups.Add(userGroup);
      }

      // Removals and additions are persisted together here, and nothing is written before this
      // call.
      await db.SaveChangesAsync();

      return new SaveRolesResult {Succeeded = true};
   }
}
