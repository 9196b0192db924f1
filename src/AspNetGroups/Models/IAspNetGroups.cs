namespace Talrenia.AspNetCore.Security.AspNetGroups.Models;
using System;

/// <summary>
/// A group of users; its Name is what ASP.NET Core Identity sees as a role name.
/// </summary>
public interface IAspNetGroups<TIdentityKey>
where TIdentityKey : IEquatable<TIdentityKey>
{
    TIdentityKey Id {get;set;}
    string Name {get;set;}
}
