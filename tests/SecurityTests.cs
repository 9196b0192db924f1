/*
 * Checks how the example's registered store and the two logic classes map roles onto contact-group
 * links. xUnit builds a new instance for each test, so every test gets its own provider and
 * in-memory database. The constructor seeds them with ana (contact 1, linked to user u-ana), bo
 * (contact 2, no user) and three groups, and Dispose releases the provider. Most checks read the
 * saved link rows back with Links rather than trusting the calls' return values.
 */
using Example;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.AspNetCore.Security.ContactGroups.Helpers;
using Talrenia.Company.Helpers;
using Xunit;

namespace Tests;

public class SecurityTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the provider already exists when the
    /// constructor resolves from it.
    /// </summary>
    private readonly ServiceProvider services = ExampleDbContext.Services();
    private readonly ExampleDbContext db;
    private readonly UserManager<IdentityUser> users;
    private readonly IUserRoleStore<IdentityUser> store;
    private readonly IdentityUser ana = new("ana") { Id = "u-ana" };
    private readonly Contact anaContact = new() { IDContact = 1, UserID = "u-ana", EmailAddress = "ana@example.com" };
    private readonly Contact boContact = new() { IDContact = 2, EmailAddress = "bo@example.com" };

    public SecurityTests()
    {
        db = services.GetRequiredService<ExampleDbContext>();
        users = services.GetRequiredService<UserManager<IdentityUser>>();
        // The cast works because the registered store also implements the role interface. Calling
        // it directly skips UserManager's name normalization, so tests that use it pass upper-case
        // names themselves.
        store = (IUserRoleStore<IdentityUser>)services.GetRequiredService<IUserStore<IdentityUser>>();
        db.Users.Add(ana);
        db.Contact.AddRange(anaContact, boContact);
        db.AspNetGroups.AddRange(new AspNetGroup { Id = "g-admin", Name = "Admin" },
            new AspNetGroup { Id = "g-sales", Name = "Sales" }, new AspNetGroup { Id = "g-hr", Name = "HR" });
        db.SaveChanges();
    }

    public void Dispose() => services.Dispose();

    /// <summary>
    /// Reads the link rows saved for one contact ID without tracking. Only rows that reached the
    /// database show up, which proves the store saved them.
    /// </summary>
    private List<string> Links(int contact) =>
        db.ContactRoleGroups.AsNoTracking().Where(l => l.ContactID == contact).Select(l => l.AspNetGroupsID).ToList();

    [Fact]
    public async Task AddToRoleLinksTheContactToTheGroup()
    {
        Assert.True((await users.AddToRoleAsync(ana, "Admin")).Succeeded);
        // Contact 1 is ana's because its UserID is u-ana, and "Admin" resolves to the group ID
        // g-admin.
        Assert.Equal(["g-admin"], Links(1));
    }

    [Fact]
    public async Task RemoveFromRoleDropsTheLink()
    {
        await users.AddToRoleAsync(ana, "Admin");
        Assert.True((await users.RemoveFromRoleAsync(ana, "Admin")).Succeeded);
        Assert.Empty(Links(1));
    }

    [Fact]
    public async Task GetRolesListsGroupNamesOnce()
    {
        await users.AddToRoleAsync(ana, "Sales");
        // Adds a second, identical link row, whose ID is generated. GetRoles must then list Sales
        // once, not twice.
        db.ContactRoleGroups.Add(new ContactRoleGroup { ContactID = 1, AspNetGroupsID = "g-sales" });
        await db.SaveChangesAsync();
        Assert.Equal(["Sales"], await users.GetRolesAsync(ana));
        // A new IdentityUser gets a GUID as its Id, which matches neither a contact's UserID nor a
        // contact ID, so it has no roles.
        Assert.Empty(await users.GetRolesAsync(new IdentityUser("nobody")));
    }

    [Fact]
    public async Task IsInRoleAnswersFromTheContactsGroups()
    {
        await users.AddToRoleAsync(ana, "Admin");
        Assert.True(await users.IsInRoleAsync(ana, "Admin"));
        Assert.False(await users.IsInRoleAsync(ana, "Sales"));
    }

    [Fact]
    public async Task GetUsersInRoleGivesContactIdAndEmail()
    {
        await users.AddToRoleAsync(ana, "Admin");
        var found = Assert.Single(await users.GetUsersInRoleAsync("Admin"));
        // Id is the contact ID "1", not ana's user ID "u-ana", and Email comes from the contact's
        // EmailAddress.
        Assert.Equal(("1", "ana@example.com"), (found.Id, found.Email));
    }

    // Both logic classes keep the same selection for a contact, each in its own link table.
    private static async Task KeepsTheSelection(IContactRoleLogic<int, string> logic, Contact contact)
    {
        // Sets the starting selection; the result of this first save is not checked.
        await logic.SaveGroups(contact, ["g-admin", "g-sales"]);
        // The second save must replace the first: g-admin is dropped, g-sales stays and g-hr is
        // added.
        Assert.True((await logic.SaveGroups(contact, ["g-sales", "g-hr"])).Succeeded);
        // Order() is applied because the tests do not rely on the order GetGroupIds returns.
        Assert.Equal(["g-hr", "g-sales"], (await logic.GetGroupIds(contact)).Order());
        // The filter on ContactID keeps only this contact's rows. AsEnumerable moves the ordering
        // into memory.
        Assert.Equal(["HR", "Sales"], logic.GetGroupsQuery().Where(g => g.ContactID == contact.IDContact).Select(g => g.GroupName).AsEnumerable().Order());
    }

    [Fact]
    public Task ContactRoleGroupLogicKeepsTheSelection() =>
        KeepsTheSelection(new BaseContactRoleGroupLogic<int, IdentityUser>(db, users), boContact);

    [Fact]
    public Task AspNetUserGroupsLogicKeepsTheSelectionThroughUserId() =>
        KeepsTheSelection(new BaseAspNetUserGroupsLogic<int, IdentityUser>(db, users), anaContact);

    [Fact]
    public async Task AspNetUserGroupsLogicNeedsAUserId()
    {
        var logic = new BaseAspNetUserGroupsLogic<int, IdentityUser>(db, users);
        // bo has no UserID, so reading gives an empty list, while saving throws.
        Assert.Empty(await logic.GetGroupIds(boContact));
        await Assert.ThrowsAsync<InvalidOperationException>(() => logic.SaveGroups(boContact, ["g-admin"]));
    }

    [Fact]
    public async Task StoreAddIsIdempotentAndIgnoresUnknownRolesAndUsers()
    {
        // The same normalized name added twice must still give one link row.
        await store.AddToRoleAsync(ana, "ADMIN", default);
        await store.AddToRoleAsync(ana, "ADMIN", default);
        // An unknown role and a user with no contact must both add nothing, so the whole table
        // holds exactly one row.
        await store.AddToRoleAsync(ana, "NOSUCHROLE", default);
        await store.AddToRoleAsync(new IdentityUser("nobody"), "ADMIN", default);
        Assert.Equal(["g-admin"], db.ContactRoleGroups.AsNoTracking().Select(l => l.AspNetGroupsID).ToList());
    }

    [Fact]
    public async Task StoreFindsTheContactByIdWhenNoneHasTheUserId()
    {
        // Id "2" matches no contact's UserID, but it equals contact 2's ID as text, so the store
        // falls back to finding the contact by ID for adding, listing and removing.
        var bo = new IdentityUser("bo") { Id = "2" };
        await store.AddToRoleAsync(bo, "SALES", default);
        Assert.Equal(["g-sales"], Links(2));
        Assert.Equal(["Sales"], await store.GetRolesAsync(bo, default));
        await store.RemoveFromRoleAsync(bo, "SALES", default);
        Assert.Empty(Links(2));
    }
}
