/*
 * Runs a demonstration against a fresh in-memory database. It seeds a user ana whose contact
 * carries her user ID, a contact bo with no user, and two groups. It then makes UserManager role
 * calls, which the registered store answers from contact-group links. Finally it saves and reads
 * groups through the two logic classes and prints each result.
 */
using Example;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.AspNetCore.Security.ContactGroups.Helpers;

using var services = ExampleDbContext.Services();
var db = services.GetRequiredService<ExampleDbContext>();
var users = services.GetRequiredService<UserManager<IdentityUser>>();

var ana = new IdentityUser("ana") { Id = "u-ana" };
var anaContact = new Contact { IDContact = 1, UserID = ana.Id, EmailAddress = "ana@example.com" };
var boContact = new Contact { IDContact = 2, EmailAddress = "bo@example.com" };
db.Users.Add(ana);
db.Contact.AddRange(anaContact, boContact);
db.AspNetGroups.AddRange(new AspNetGroup { Id = "g-admin", Name = "Admin" }, new AspNetGroup { Id = "g-sales", Name = "Sales" });
// The seed rows must be saved before the role calls, because the store finds contacts and groups
// by querying the database.
await db.SaveChangesAsync();

// UserManager normalizes "Admin" to upper case before it reaches the store, and the NOCASE
// collation lets that still match the stored name.
Console.WriteLine($"add ana to Admin: {(await users.AddToRoleAsync(ana, "Admin")).Succeeded}");
Console.WriteLine($"ana's roles: {string.Join(", ", await users.GetRolesAsync(ana))}");
Console.WriteLine($"ana in Admin: {await users.IsInRoleAsync(ana, "Admin")}");
// Each user listed here carries the contact's ID and email address, not ana's Identity user ID.
foreach (var u in await users.GetUsersInRoleAsync("Admin"))
    Console.WriteLine($"in Admin: Id={u.Id} Email={u.Email}");
Console.WriteLine($"remove ana from Admin: {(await users.RemoveFromRoleAsync(ana, "Admin")).Succeeded}, roles now: [{string.Join(", ", await users.GetRolesAsync(ana))}]");

var contactGroups = new BaseContactRoleGroupLogic<int, IdentityUser>(db, users);
// bo has no Identity user, yet this logic keeps his selection, because its links are keyed by
// contact ID.
await contactGroups.SaveGroups(boContact, ["g-sales", "g-admin"]);
Console.WriteLine($"bo's group ids: {string.Join(", ", await contactGroups.GetGroupIds(boContact))}");
foreach (var g in await contactGroups.GetGroupsQuery().ToListAsync())
    Console.WriteLine($"contact {g.ContactID} in {g.GroupName}");

var userGroups = new BaseAspNetUserGroupsLogic<int, IdentityUser>(db, users);
// This logic goes through the contact's UserID, so ana's selection ends up in the AspNetUserGroups
// link rows.
await userGroups.SaveGroups(anaContact, ["g-sales"]);
Console.WriteLine($"ana's group ids: {string.Join(", ", await userGroups.GetGroupIds(anaContact))}; bo's: [{string.Join(", ", await userGroups.GetGroupIds(boContact))}]");
foreach (var g in await userGroups.GetGroupsQuery().ToListAsync())
    Console.WriteLine($"contact {g.ContactID} in {g.GroupName}");
// bo's contact has no UserID, so this save throws InvalidOperationException; the message is
// printed and the demo carries on.
try { await userGroups.SaveGroups(boContact, ["g-sales"]); }
catch (InvalidOperationException e) { Console.WriteLine($"save for bo: {e.Message}"); }
