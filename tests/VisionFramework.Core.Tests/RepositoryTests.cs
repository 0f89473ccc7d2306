/*
 * Runs a Person repository through a database-backed context and checks the results, along with an
 * error case. The main test inserts five people one by one and in batches, then checks counts and
 * filtered queries. It then follows the tracking state through update, detach, untracked query,
 * attach and state change, deletes by key, and finally reads the surviving rows through a new
 * scope. The second test resolves a repository for Stray, whose locator has no context, and
 * expects a message naming the locator and RegisterDbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VisionFramework.Core.Database;

namespace VisionFramework.Core.Tests;

public class RepoLocator : IDbContextLocator { }

public class UnregisteredLocator : IDbContextLocator { }

public class Person : IEntity<RepoLocator>
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Age { get; set; }
}

public class Stray : IEntity<UnregisteredLocator>
{
    public int Id { get; set; }
}

/// <summary>
/// RepoDbContext binds to RepoLocator, so Person entities resolve through it, while Stray, tied to
/// UnregisteredLocator, has no context.
/// </summary>
public class RepoDbContext(DbContextOptions<RepoDbContext> options) : AppDbContext<RepoDbContext, RepoLocator>(options);

public class RepositoryTests
{
    [Fact]
    public async Task Repository_InsertsQueriesUpdatesDeletesAndTracks()
    {
        using var provider = Pg.Services<RepoDbContext, RepoLocator>("vf_repository");
        using var scope = provider.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IRepository<Person, RepoLocator>>();

        repo.InsertNow(new Person { Name = "ann", Age = 30 });
        await repo.InsertNowAsync(new Person { Name = "bob", Age = 40 });
        repo.InsertNow(new[] { new Person { Name = "cid", Age = 50 }, new Person { Name = "dee", Age = 60 } });
        await repo.InsertNowAsync(new[] { new Person { Name = "eve", Age = 70 } });

        // Inserted ages are 30, 40, 50, 60 and 70, so three are at least 50 and two are below.
        Assert.Equal(3, repo.Count(p => p.Age >= 50));
        Assert.Equal(2, await repo.CountAsync(p => p.Age < 50));
        Assert.True(repo.Any(p => p.Name == "bob") && repo.IsExists(p => p.Name == "eve") && await repo.AnyAsync(p => p.Age == 60));
        Assert.False(repo.Any(p => p.Name == "zed"));
        Assert.Equal(new[] { "cid", "dee" }, repo.Where(p => p.Age > 40 && p.Age < 70).OrderBy(p => p.Name).Select(p => p.Name));
        Assert.Equal(2, (await repo.WhereAsync(p => p.Age <= 40)).Count);
        Assert.Single(repo.GetList(p => p.Name.StartsWith("e")));
        Assert.Null(await repo.SingleOrDefaultAsync(p => p.Name == "zed"));

        var ann = repo.SingleOrDefault(p => p.Name == "ann");
        Assert.Equal(EntityState.Unchanged, repo.EntityEntryState(ann));
        ann.Age = 31;
        repo.Update(ann);
        Assert.Equal(EntityState.Modified, repo.EntityEntryState(ann));
        // Only ann's Age changed, so one row is written.
        Assert.Equal(1, repo.SaveNow());

        var bob = repo.SingleOrDefault(p => p.Name == "bob");
        repo.Detach(bob);
        Assert.Equal(EntityState.Detached, repo.EntityEntryState(bob));
        // The no-tracking query returns a new untracked instance; the test expects UpdateAsync on
        // it to lead SaveNowAsync to write exactly one row.
        bob = repo.AsQueryable(tracking: false).Single(p => p.Name == "bob");
        Assert.Equal(EntityState.Detached, repo.EntityEntryState(bob));
        bob.Age = 41;
        await repo.UpdateAsync(bob);
        Assert.Equal(1, await repo.SaveNowAsync());

        // Id ann.Id + 1000 lies beyond the five inserted rows; attached it is Unchanged, and once
        // set to Added the next save inserts it together with fay, giving two rows.
        var ghost = new Person { Id = ann.Id + 1000, Name = "ghost" };
        repo.Attach(ghost);
        Assert.Equal(EntityState.Unchanged, repo.EntityEntryState(ghost));
        repo.ChangeEntityState(ghost, EntityState.Added);
        await repo.InsertAsync(new Person { Name = "fay", Age = 80 });
        Assert.Equal(2, repo.SaveNow());

        // Three deletes are pending: ghost, ann and bob; key -1 makes DeleteByKey return false but
        // makes DeleteAsync throw InvalidOperationException.
        Assert.Equal(EntityState.Deleted, repo.Delete(ghost.Id).State);
        Assert.True(repo.DeleteByKey(ann.Id));
        Assert.True(await repo.DeleteByKeyAsync(bob.Id));
        Assert.False(repo.DeleteByKey(-1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.DeleteAsync(-1));
        Assert.Equal(3, repo.SaveNow());

        // A new scope has a fresh context, so these rows come from the database: ann, bob and
        // ghost are gone, while fay was added.
        using var fresh = provider.CreateScope();
        var rows = fresh.ServiceProvider.GetRequiredService<IRepository<Person, RepoLocator>>().Entities.OrderBy(p => p.Age).ToList();
        Assert.Equal(new[] { "cid", "dee", "eve", "fay" }, rows.Select(p => p.Name));
    }

    [Fact]
    public void Repository_OfAnUnregisteredLocator_ThrowsPenetratesMessage()
    {
        // A separate database name keeps this test apart from the repository test's data.
        using var provider = Pg.Services<RepoDbContext, RepoLocator>("vf_repository_err");
        using var scope = provider.CreateScope();
        var error = Assert.Throws<InvalidOperationException>(() => scope.ServiceProvider.GetRequiredService<IRepository<Stray, UnregisteredLocator>>());
        Assert.Contains(nameof(UnregisteredLocator), error.Message);
        Assert.Contains("RegisterDbContext", error.Message);
    }
}
