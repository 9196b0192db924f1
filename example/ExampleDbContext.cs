// The caller's side: the app's own context and entities, handed to the library.
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.AspNetCore.Security.AspNetGroups.Data;
using Talrenia.AspNetCore.Security.AspNetGroups.Models;
using Talrenia.AspNetCore.Security.ContactGroups.Data;
using Talrenia.AspNetCore.Security.ContactGroups.Identity;
using Talrenia.AspNetCore.Security.ContactGroups.Models;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.Company.Data;

namespace Example;

/// <summary>
/// Gives the library's contact shape a concrete class, so EF maps a real entity while the library
/// sees only IContact&lt;int&gt;.
/// </summary>
public class Contact : IContact<int>
{
    public int IDContact { get; set; }
    public string UserID { get; set; }
    public string EmailAddress { get; set; }
}

public class AspNetGroup : IAspNetGroups<string>
{
    public string Id { get; set; }
    public string Name { get; set; }
}

public class AspNetUserGroup : IAspNetUserGroups<string>
{
    public string UserId { get; set; }
    public string GroupId { get; set; }
}

public class ContactRoleGroup : IContactRoleGroups<int, string>
{
    public int IDContactRoleGroups { get; set; }
    public int ContactID { get; set; }
    public string AspNetGroupsID { get; set; }
}

/// <summary>
/// One context holds both the Identity tables and the library's tables. The DbSets below are the
/// real EF sets, and the explicit members hand the same sets to code that only knows the
/// interfaces.
/// </summary>
public class ExampleDbContext(DbContextOptions<ExampleDbContext> options)
    : IdentityDbContext<IdentityUser>(options), IContactIdentityDbContext<int, string>
{
    public DbSet<Contact> Contact { get; set; }
    public DbSet<AspNetGroup> AspNetGroups { get; set; }
    public DbSet<AspNetUserGroup> AspNetUserGroups { get; set; }
    public DbSet<ContactRoleGroup> ContactRoleGroups { get; set; }

    /// <summary>
    /// Explicit interface members are reachable only through the interface. App code therefore sees
    /// the typed DbSets of the same names, while the library reaches the same rows through
    /// GenericDbSet wrappers.
    /// </summary>
    GenericDbSet<IContact<int>> ICompanyDbContext<int>.Contact => GenericDbSet<IContact<int>>.Of(Contact);
    GenericDbSet<IAspNetGroups<string>> IAspNetGroupsDbContext<int, string>.AspNetGroups => GenericDbSet<IAspNetGroups<string>>.Of(AspNetGroups);
    GenericDbSet<IAspNetUserGroups<string>> IAspNetGroupsDbContext<int, string>.AspNetUserGroups => GenericDbSet<IAspNetUserGroups<string>>.Of(AspNetUserGroups);
    GenericDbSet<IContactRoleGroups<int, string>> IContactIdentityDbContext<int, string>.ContactRoleGroups => GenericDbSet<IContactRoleGroups<int, string>>.Of(ContactRoleGroups);
    /// <summary>
    /// IdentityUser derives from IdentityUser&lt;string&gt; and IQueryable&lt;T&gt; is covariant,
    /// so Identity's Users set is returned as it is.
    /// </summary>
    IQueryable<IdentityUser<string>> IAspNetGroupsDbContext<int, string>.Users => Users;

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Maps Identity's own tables, including the Users set that the groups interface exposes.
        base.OnModelCreating(builder);
        // IDContact does not follow EF's Id or ContactId key convention, so the key is named by
        // hand; AspNetGroup's Id is found by convention instead.
        builder.Entity<Contact>().HasKey(c => c.IDContact);
        // UserManager passes upper-case role names, matched as SQL Server's default collation would.
        builder.Entity<AspNetGroup>().Property(g => g.Name).UseCollation("NOCASE");
        // The link row has no key of its own, so the user and group ID pair is the key, and a user
        // can be linked to a given group only once.
        builder.Entity<AspNetUserGroup>().HasKey(l => new { l.UserId, l.GroupId });
        // As an int key it is generated on insert, so link rows can be added without an ID, as the
        // tests do.
        builder.Entity<ContactRoleGroup>().HasKey(l => l.IDContactRoleGroups);
    }

    /// <summary>
    /// Services as an app registers them, over a new in-memory SQLite database.
    /// </summary>
    public static ServiceProvider Services()
    {
        // An in-memory SQLite database lives only while its connection stays open. Opening it once
        // and sharing it keeps one database for every context this provider makes, and each call
        // to this method gets a new, separate database.
        var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        var services = new ServiceCollection();
        services.AddDbContext<ExampleDbContext>(o => o.UseSqlite(connection));
        // Resolves the library's context interface to the same ExampleDbContext registration, so
        // the store and the app work on one context and its tracked entities.
        services.AddScoped<IContactIdentityDbContext<int, string>>(sp => sp.GetRequiredService<ExampleDbContext>());
        services.AddIdentityCore<IdentityUser>()
            .AddUserStore<ContactUserGroupStoreBase<int, IdentityUser, IdentityRole>>();
        // Scoped services resolved from this root provider, as Program and the tests do it, act as
        // one instance per provider. The context the caller adds rows to is therefore the one the
        // store reads.
        var provider = services.BuildServiceProvider();
        // With no migrations, this call is what creates the tables from the model above in the new
        // database.
        provider.GetRequiredService<ExampleDbContext>().Database.EnsureCreated();
        return provider;
    }
}
