/*
 * Extends the messaging data context for the example host. People are stored in a "People" table
 * on SQLite, and the current user's id comes from the injected IMessagingCurrentUser and is handed
 * to the base context as CurrentUserId. Program calls EnsureSeeded once at startup, in its own
 * scope, to build the schema and add four people on first start.
 */
using Dravidor.Messaging;
using Dravidor.Messaging.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging.Example;

/// <summary>
/// Örnek hostun veri bağlamı: mesajlaşma tabloları ve kişi listesi (People) SQLite üzerinde.
/// </summary>
public class ExampleDbContext : MessagingDbContext
{
    private readonly IMessagingCurrentUser _currentUser;

    /// <summary>
    /// Program registers both this context and HttpCurrentUser as scoped, so each context instance
    /// reads the user of the request it serves.
    /// </summary>
    public ExampleDbContext(DbContextOptions<ExampleDbContext> options, IMessagingCurrentUser currentUser) : base(options)
        => _currentUser = currentUser;

    public DbSet<MessagingPerson> People => Set<MessagingPerson>();
    /// <summary>
    /// Points the base class's person query at the People set, so messaging queries and seeding use
    /// one table.
    /// </summary>
    public override IQueryable<MessagingPerson> MessagingPeople => People;
    /// <summary>
    /// Read on every access rather than stored, and null when no user is signed in.
    /// </summary>
    protected override int? CurrentUserId => _currentUser.UserId;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call goes first so the messaging model exists before the MessagingPerson table
        // name is overridden.
        base.OnModelCreating(modelBuilder);
        modelBuilder.Entity<MessagingPerson>().ToTable("People");
    }

    /// <summary>İlk açılışta şemayı kurar ve birkaç kişi ekler.</summary>
    public void EnsureSeeded()
    {
        // EnsureCreated builds the schema only when the database is missing; it does not apply
        // migrations.
        Database.EnsureCreated();
        // Any existing person row skips seeding, so a restart does not try to insert ids 1–4
        // again.
        if (People.Any()) return;
        People.AddRange(
            new MessagingPerson { Id = 1, FirstName = "Ayşe", LastName = "Yılmaz", Title = "Proje Yöneticisi", UserType = "employee", IsActive = true, Language = "tr" },
            new MessagingPerson { Id = 2, FirstName = "Mehmet", LastName = "Demir", Title = "Yazılım Geliştirici", UserType = "employee", IsActive = true, Language = "tr" },
            new MessagingPerson { Id = 3, FirstName = "Zeynep", LastName = "Kaya", Title = "Tasarımcı", UserType = "employee", IsActive = true, Language = "tr" },
            new MessagingPerson { Id = 4, FirstName = "Can", LastName = "Öztürk", Title = "Danışman", UserType = "external", IsActive = true, Language = "en" });
        // A single SaveChanges writes all four rows together.
        SaveChanges();
    }
}
