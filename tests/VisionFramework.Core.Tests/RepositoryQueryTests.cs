/*
 * Tests raw SQL, paging and repository switching on RepoDbContext, with each test in its own
 * database that Seeded fills with five people. Seeded returns the provider and scope with the
 * repository, and each test disposes both when done.
 */
using Microsoft.Extensions.DependencyInjection;
using VisionFramework.Core.Database;
using VisionFramework.Core.Database.Extensions;
using VisionFramework.Core.Database.PostgreSql;
using VisionFramework.Core.Extensions;
using VisionFramework.Core.ServiceLocator;

namespace VisionFramework.Core.Tests;

public class RepositoryQueryTests
{
    private static async Task<(ServiceProvider, IServiceScope, IRepository<Person, RepoLocator>)> Seeded(string database)
    {
        var provider = Pg.Services<RepoDbContext, RepoLocator>(database);
        var scope = provider.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IRepository<Person, RepoLocator>>();
        // Names a to e with ages 10, 20, 30, 40 and 50.
        await repo.InsertNowAsync("abcde".Select((c, i) => new Person { Name = c.ToString(), Age = 10 * (i + 1) }));
        return (provider, scope, repo);
    }

    [Fact]
    public async Task SqlQueryAndNonQuery_BindParameters()
    {
        var (provider, scope, repo) = await Seeded("vf_sql");
        using (provider) using (scope)
        {
            // Ages above 30 are d and e, so two rows change to 99.
            Assert.Equal(2, await repo.SqlNonQueryAsync("UPDATE \"Person\" SET \"Age\" = {0} WHERE \"Age\" > {1}", 99, 30));
            Assert.Equal(new[] { "d", "e" }, await repo.SqlQueryAsync<string>(
                "SELECT \"Name\" AS \"Value\" FROM \"Person\" WHERE \"Age\" = {0} ORDER BY \"Name\"", 99));
            // The quote-laden text is bound as a parameter, so it is compared as a literal name
            // and matches no row.
            Assert.Empty(await repo.SqlQueryAsync<string>("SELECT \"Name\" AS \"Value\" FROM \"Person\" WHERE \"Name\" = {0}", "a' OR 'a'='a"));
        }
    }

    [Fact]
    public async Task Paging_ThroughRepositoryAndQueryable_SortsAndCountsPages()
    {
        var (provider, scope, repo) = await Seeded("vf_paging");
        using (provider) using (scope)
        {
            // Here the page index starts at 1: page 1 of size 2 sorted by name is a and b, and 5
            // rows make 3 pages.
            var first = await repo.ToPagedListAsync(p => p.Age > 0, 1, 2, p => p.Name);
            Assert.Equal(new[] { "a", "b" }, first.Items.Select(p => p.Name));
            Assert.Equal((5, 3, false, true), (first.TotalCount, first.TotalPages, first.HasPreviousPage, first.HasNextPage));

            // Descending order is e, d, c, b, a, so page 2 is c and b.
            var middle = await repo.ToPagedListAsync(p => p.Age > 0, 2, 2, p => p.Name, ascending: false);
            Assert.Equal(new[] { "c", "b" }, middle.Items.Select(p => p.Name));
            Assert.True(middle.HasPreviousPage && middle.HasNextPage);

            // Ages above 10 leave b to e, four rows, so page 2 of size 3 holds only e.
            var last = await repo.Where(p => p.Age > 10).OrderBy(p => p.Age).ToPagedListAsync(2, 3);
            Assert.Equal(new[] { "e" }, last.Items.Select(p => p.Name));
            Assert.Equal((4, 2, true, false), (last.TotalCount, last.TotalPages, last.HasPreviousPage, last.HasNextPage));

            var sorted = await repo.Entities.ToPagedListAsync(1, 2, p => p.Age, ascending: false);
            Assert.Equal(new[] { "e", "d" }, sorted.Items.Select(p => p.Name));

            var empty = PagedList<Person>.Empty();
            // An empty list still reports page 1 and a page size of 10.
            Assert.Equal((0, 0, false, false, 1, 10), (empty.Items.Count, empty.TotalPages, empty.HasPreviousPage, empty.HasNextPage, empty.PageIndex, empty.PageSize));
        }
    }

    [Fact]
    public async Task Change_GivesAnotherLocatorsRepository_AndChangeDatabaseSwitchesConnection()
    {
        // Creates and seeds vf_change_model with the three cities, then disposes that provider;
        // Change reads those cities later.
        Pg.Services<ModelDbContext, ModelLocator>("vf_change_model").Dispose();
        var (provider, scope, repo) = await Seeded("vf_change");
        using (provider) using (scope)
        {
            var services = new ServiceCollection().AddVisionFrameworkCore()
                .AddPostgreSqlDbContext<RepoDbContext, RepoLocator>(Pg.Connection("vf_change"))
                .AddPostgreSqlDbContext<ModelDbContext, ModelLocator>(Pg.Connection("vf_change_model"));
            using var app = services.BuildServiceProvider();
            // Change is called after this is set. The assertions expect its repositories to use
            // this provider's two connections: cities from vf_change_model and people from
            // vf_change.
            App.ServiceProvider = app;
            using var appScope = app.CreateScope();
            var people = appScope.ServiceProvider.GetRequiredService<IRepository<Person, RepoLocator>>();
            var cities = people.Change<City, ModelLocator>();
            Assert.Equal(new[] { "Berlin", "London", "Paris" }, cities.Entities.OrderBy(c => c.Name).Select(c => c.Name));
            Assert.Equal(5, cities.Change<Person, RepoLocator>().Count(p => true));

            // Only the repository from Seeded's scope moves to vf_change_other. The people
            // repository, from the other provider, still counts the five seeded rows.
            repo.ChangeDatabase(Pg.Connection("vf_change_other"));
            repo.Database.EnsureDeleted();
            repo.Database.EnsureCreated();
            repo.ChangeTracker.Clear();
            repo.InsertNow(new Person { Name = "z" });
            Assert.Equal(new[] { "z" }, repo.AsQueryable(false).Select(p => p.Name));
            Assert.Equal(5, people.Count(p => true));

            // An empty connection string is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => repo.ChangeDatabase(""));
        }
    }
}
