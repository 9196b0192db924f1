namespace Talrenia.AspNetCore.Security.AspNetGroups.Models;
using System;

/// <summary>
/// A link row between an identity user and an AspNetGroups ID.
/// </summary>
public interface IAspNetUserGroups<TIdentityKey>
where TIdentityKey : IEquatable<TIdentityKey>
{
    TIdentityKey UserId {get;set;}
    TIdentityKey GroupId {get;set;}
}
