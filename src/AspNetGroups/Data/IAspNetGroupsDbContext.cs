/*
 * States what the AspNetGroups code needs from an app's context: the groups set, the user-group
 * link set, a read-only query over Identity users, and a save call. A DbContext subclass satisfies
 * it by exposing its own sets through explicit members.
 */
namespace Talrenia.AspNetCore.Security.AspNetGroups.Data;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Talrenia.Common.EFCore;
using Talrenia.AspNetCore.Security.AspNetGroups.Models;

/// <summary>
/// The groups, the identity users and the link rows between them.
/// </summary>
public interface IAspNetGroupsDbContext<TKey,TIdentityKey>
where TKey :  struct, IEquatable<TKey>
where TIdentityKey : IEquatable<TIdentityKey>
{
    GenericDbSet<IAspNetGroups<TIdentityKey>> AspNetGroups {get;}
    GenericDbSet<IAspNetUserGroups<TIdentityKey>> AspNetUserGroups {get;}
    /// <summary>
    /// Only a query is required here, so the groups code reads users through this member but has no
    /// way to add them.
    /// </summary>
    IQueryable<IdentityUser<TIdentityKey>> Users {get;}
    /// <summary>
    /// This matches DbContext.SaveChangesAsync, so a context class satisfies it with no extra code.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
