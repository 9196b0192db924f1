/*
 * Maps ASP.NET Identity role operations onto contact-based groups: a user is first resolved to a
 * contact whose UserID equals the user's Id, and failing that to a contact whose IDContact,
 * written as text, equals the user's Id. Role membership is kept as contact-to-group link rows,
 * and roles are found by group name. Add and remove save the context right after changing a single
 * link. They do nothing when the contact or group is missing, when add finds the link already
 * present, or when remove finds no link.
 */
using Microsoft.AspNetCore.Identity;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Talrenia.AspNetCore.Security.AspNetGroups.Identity;
using Talrenia.AspNetCore.Security.AspNetGroups.Models;
using Talrenia.Common;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.AspNetCore.Security.ContactGroups;
using Talrenia.AspNetCore.Security.ContactGroups.Data;
using Talrenia.AspNetCore.Security.ContactGroups.Models;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Talrenia.AspNetCore.Security.ContactGroups.Identity
{
	/// <summary>
	/// TKey is constrained to an equatable value type because the queries compare contact and link
	/// keys with Equals.
	/// </summary>
	public class ContactUserGroupStoreBase<TKey, TUser, TRole>: UserGroupStoreBase<TKey, string, TUser, TRole>
		where TKey : struct, IEquatable<TKey>
		where TUser : IdentityUser<string>, new()
		where TRole : IdentityRole<string>
	{
		// API base
		/// =============================================================================
		private IContactIdentityDbContext<TKey, string> db;

		public ContactUserGroupStoreBase(
							IContactIdentityDbContext<TKey, string> db,
							IdentityErrorDescriber describer)
							:base(db, describer)
		{
			// Keeps the context typed as the contact context so the contact, group and link sets
			// can be reached. The same object is also passed to the base class, whose own db field
			// supplies the user set.
			this.db = db;
		}

		/// <summary>
		/// Add the user to the role (AspnetGroup)
		/// <param name="user">User</param>
		/// <param name="roleName">Role (Group) name</param>
		/// </summary>
		/// =============================================================================

		public async override Task AddToRoleAsync(
							TUser user,
							string roleName,
							CancellationToken cancellationToken)
		{
			// The UserID null test stops contacts that have no linked user from taking part in
			// this match.
			var userContact = await db.Contact.FirstOrDefaultAsync(
										a => a.UserID != null 
										&& a.UserID.Equals(user.Id),
										cancellationToken);

			if (userContact == null)
			{
				// Fallback lookup that matches when the user's Id is the contact key as text; for
				// example, contact 42 matches user Id "42".
				userContact = await db.Contact.FirstOrDefaultAsync(
											a => a.IDContact.ToString().Equals(user.Id),
											cancellationToken);
			}

			if (userContact != null){

				// Group names are compared exactly, and only the first group with that name is
				// used.
				var group = await db.AspNetGroups.FirstOrDefaultAsync(
													a => a.Name == roleName,
													cancellationToken);

				if (group != null)
				{
					// Checking for an existing link keeps the call idempotent: adding the same
					// role twice leaves one row.
					var existRelation = await db.ContactRoleGroups.FirstOrDefaultAsync(
													a => a.ContactID.Equals(userContact.IDContact)
													&& a.AspNetGroupsID.Equals(group.Id),
													cancellationToken);

					if (existRelation == null)
					{
						existRelation = db.ContactRoleGroups.New();
						existRelation.ContactID = userContact.IDContact;
						existRelation.AspNetGroupsID = group.Id;
						db.ContactRoleGroups.Add(existRelation);
						// The save runs only when a row was actually added, so repeated calls
						// cause no write.
						await db.SaveChangesAsync(cancellationToken);
					}
				}
			}
		}

		/// <summary>
		/// Get all user roles
		/// <param name="user">User</param>
		/// </summary>
		/// =============================================================================
		public override async Task<IList<String>> GetRolesAsync( TUser user,
															CancellationToken cancellationToken)
		{
			var userContact = await db.Contact.FirstOrDefaultAsync(
										a => a.UserID != null
										&& a.UserID.Equals(user.Id),
										cancellationToken);

			if (userContact == null)
			{
				userContact = await db.Contact.FirstOrDefaultAsync(
											a => a.IDContact.ToString().Equals(user.Id),
											cancellationToken);
			}

			if (userContact == null)
			{
				// An unknown user gets an empty list rather than null.
				return new List<string>();
			}			

			// Joins links to groups and keeps those of this contact. Distinct collapses duplicate
			// names, such as two links to groups that share a name.
			return await db.ContactRoleGroups.Join(
											db.AspNetGroups,
											crg => crg.AspNetGroupsID,
											g => g.Id,
											(crg, g) => new { crg, g })
														.Where(h => h.crg.ContactID.Equals(userContact.IDContact))
														.Select(h => h.g.Name)
														.Distinct()
														.ToListAsync(cancellationToken);
		}

		/// <summary>
		/// Get the list of users for the selected role
		/// <param name="roleName">Role (Group) name</param>
		/// </summary>
		/// =============================================================================
		public override async Task<IList<TUser>> GetUsersInRoleAsync(
							String roleName,
							CancellationToken cancellationToken)
		{
			// Get the list of users for the selected role
			return await db.AspNetGroups
				.Where(
					role => role.Name != null
					&& role.Name.Equals(roleName)
				)
				.Join(
					db.ContactRoleGroups,
					role => role.Id,
					userRole => userRole.AspNetGroupsID,
					(role, userRole) => userRole
				)
				.Join(
					db.Contact,
					userRole => userRole.ContactID,
					contact => contact.IDContact,
					(userRole, contact) => contact
				)
				.Join(
					base.db.Set<TUser>(),
					x => x.UserID,
					user => user.Id,
					(x, user) => user
				).Distinct().ToListAsync(cancellationToken);
		}

        /// <summary>
        /// Check whether the user is in the role
        /// <param name="user">User</param>
        /// <param name="roleName">Role (Group) name</param>
        /// </summary>
        /// =============================================================================
        public override async Task<bool> IsInRoleAsync(TUser user, 
													string roleName, 
													CancellationToken cancellationToken)
		{
			// Unlike the two-step lookups elsewhere, both contact matches are combined with OR in
			// one query, so a link on any matching contact makes the result true. If no contact
			// matches, the result is false.
			return await db.Contact
										.Where(a => (a.UserID != null
										&& a.UserID.Equals(user.Id))
										|| a.IDContact.ToString().Equals(user.Id))
										.Join(
											db.ContactRoleGroups,
											contact => contact.IDContact,
											crg => crg.ContactID,
											(contact, crg) => crg)
										.Join(
											db.AspNetGroups,
											crg => crg.AspNetGroupsID,
											g => g.Id,
											(crg, g) => g)
										.AnyAsync(g => g.Name == roleName,
													cancellationToken);
		}

		/// <summary>
		/// Remove a user from an Aspnetgroup
		/// <param name="user">User</param>
		/// <param name="roleName">Role (Group) name</param>
		/// </summary>
		///=============================================================================
		public override async Task RemoveFromRoleAsync(
							TUser user,
							String roleName,
							CancellationToken cancellationToken)
		{
			// Same two-step contact resolution as AddToRoleAsync, so both methods act on the same
			// contact for a given user.
			var userContact = await db.Contact.FirstOrDefaultAsync(
										a => a.UserID != null
										&& a.UserID.Equals(user.Id),
										cancellationToken);

			if (userContact == null)
			{
				userContact = await db.Contact.FirstOrDefaultAsync(
											a => a.IDContact.ToString().Equals(user.Id),
											cancellationToken);
			}

			if (userContact != null)
			{
				var group = await db.AspNetGroups.FirstOrDefaultAsync(
													a => a.Name == roleName,
													cancellationToken);

				
				if (group != null)
				{
					// Only the link between this contact and this group is targeted; the group and
					// the contact rows stay in place.
					var existRelation = await db.ContactRoleGroups.FirstOrDefaultAsync(
													a => a.ContactID.Equals(userContact.IDContact)
													&& a.AspNetGroupsID.Equals(group.Id),
													cancellationToken);

					if (existRelation != null)
					{
						// Remove the contact's relation to the group
						db.ContactRoleGroups.Remove(existRelation);
						// The save runs only after a link was removed, so removing a role the user
						// lacks writes nothing.
						await db.SaveChangesAsync(cancellationToken);
					}
				}
			}
		}
	}
}
