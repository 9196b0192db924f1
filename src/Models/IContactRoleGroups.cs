/*
 * Shape of one contact-to-group link row: its own key, the contact key and the group key.
 */
namespace Talrenia.AspNetCore.Security.ContactGroups.Models;
using System;

public interface IContactRoleGroups<TKey,TIdentityKey>
where TKey :  struct, IEquatable<TKey>
where TIdentityKey : IEquatable<TIdentityKey>
{
    TKey IDContactRoleGroups {get;set;}
    TKey ContactID {get;set;}
    TIdentityKey AspNetGroupsID {get;set;}
}
