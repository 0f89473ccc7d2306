/*
 * Tests the MongoDB repository against the server named by VISIONFRAMEWORK_MONGO, with each test
 * on a fresh collection filled with five notes by Seeded. Note is the stored entity and NoteTitle
 * the projection target for paged reads. ById gives a stable order wherever a list or a page
 * depends on one.
 */
using MongoDB.Driver;
using VisionFramework.Core.Database;

namespace VisionFramework.Core.Tests;

public class Note : IMongoDBEntity<int>
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public int Stars { get; set; }
    public List<string> Tags { get; set; } = new();
    public DateTime? CreatedTime { get; set; }
    public DateTime? UpdatedTime { get; set; }
}

public class NoteTitle
{
    public string Title { get; set; } = "";
}

/// <summary>
/// 经 MongoDB 替身服务器（stubs/MongoStandIn，环境变量 VISIONFRAMEWORK_MONGO 指向它）测试 MongoDBRepository
/// </summary>
public class MongoRepositoryTests
{
    private static readonly SortDefinition<Note> ById = Builders<Note>.Sort.Ascending(n => n.Id);

    /// <summary>
    /// The Guid in the collection name gives each call its own collection, so tests never see each
    /// other's notes. The five notes arrive through all four insert methods, with stars 3, 5, 1, 4
    /// and 2 for ids 1 to 5.
    /// </summary>
    private static async Task<IMongoDBRepository<Note, int>> Seeded()
    {
        var database = new MongoClient(Environment.GetEnvironmentVariable("VISIONFRAMEWORK_MONGO") ?? "mongodb://127.0.0.1:27017").GetDatabase("vf_tests");
        IMongoDBRepository<Note, int> repo = new MongoDBRepository<Note, int>(database, "notes_" + Guid.NewGuid().ToString("N"));
        repo.Insert(new Note { Id = 1, Title = "alpha", Stars = 3, Tags = ["a", "x"], CreatedTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc) });
        await repo.InsertAsync(new Note { Id = 2, Title = "beta", Stars = 5 });
        repo.BatchInsert([new Note { Id = 3, Title = "gamma", Stars = 1 }, new Note { Id = 4, Title = "delta", Stars = 4, Tags = ["x"] }]);
        await repo.BatchInsertAsync([new Note { Id = 5, Title = "epsilon", Stars = 2 }]);
        return repo;
    }

    [Fact]
    public async Task InsertGetCountExists_FindTheInsertedDocuments()
    {
        var repo = await Seeded();
        var alpha = repo.Get(n => n.Tags.Contains("a"));
        Assert.Equal((1, "alpha", 2026), (alpha.Id, alpha.Title, alpha.CreatedTime!.Value.Year));
        Assert.Equal("gamma", (await repo.GetAsync(n => n.Title.StartsWith("ga") && n.Stars < 2)).Title);
        Assert.Null(repo.Get(n => n.Id == 42));

        // Stars of 3 or more: id 1 (3), id 2 (5) and id 4 (4).
        Assert.Equal(3, repo.Count(n => n.Stars >= 3));
        Assert.Equal(2, await repo.CountAsync(n => n.Tags.Contains("x") || n.Title == "nothing"));
        Assert.Equal(0, repo.Count(n => n.Id > 99));
        // && binds tighter than ||. No note other than beta has more than 4 stars, so only Id == 2
        // makes this true.
        Assert.True(repo.Exists(n => n.Title != "beta" && n.Stars > 4 || n.Id == 2));
        Assert.False(await repo.ExistsAsync(n => new[] { 7, 8 }.Contains(n.Id)));

        // Id 1 is already stored, so a second insert with the same key is refused.
        Assert.Throws<MongoWriteException>(() => repo.Insert(new Note { Id = 1 }));
    }

    [Fact]
    public async Task UpdateAndDelete_ChangeOnlyTheMatchedDocuments()
    {
        var repo = await Seeded();
        var replaced = repo.Update(new Note { Id = 2, Title = "BETA", Stars = 6 });
        Assert.Equal((1, 1), (replaced.MatchedCount, replaced.ModifiedCount));
        // Update matches by Id, and an Id that is not stored matches nothing rather than being
        // inserted.
        Assert.Equal(0, (await repo.UpdateAsync(new Note { Id = 42 })).MatchedCount);
        Assert.Equal(("BETA", 6, 0), repo.Get(n => n.Id == 2) is var beta ? (beta.Title, beta.Stars, beta.Tags.Count) : default);

        // Stars below 3 belong to id 3 (1) and id 5 (2); both get the title "low" and 10 more
        // stars, giving 11 and 12.
        var many = repo.UpdateMany(n => n.Stars < 3, Builders<Note>.Update.Set(n => n.Title, "low").Inc(n => n.Stars, 10));
        Assert.Equal((2, 2), (many.MatchedCount, many.ModifiedCount));
        Assert.Equal(0, (await repo.UpdateManyAsync(n => n.Id > 99, Builders<Note>.Update.Set(n => n.Stars, 0))).MatchedCount);
        Assert.Equal(new[] { 11, 12 }, repo.GetList(n => n.Title == "low", ById).Select(n => n.Stars));

        Assert.Equal(1, repo.Delete(1).DeletedCount);
        // A filter delete removes a single document: of the two "low" notes only id 3 goes, as the
        // remaining ids 2 and 5 show.
        Assert.Equal(1, repo.Delete(n => n.Title == "low").DeletedCount);
        Assert.Equal(0, (await repo.DeleteByKeyAsync(42)).DeletedCount);
        Assert.Equal(1, (await repo.DeleteByKeyAsync(4)).DeletedCount);
        Assert.Equal(0, (await repo.DeleteAsync(n => n.Stars > 99)).DeletedCount);
        Assert.Equal(new[] { 2, 5 }, repo.AsEnumerable(n => true).Select(n => n.Id).Order());
    }

    [Fact]
    public async Task ListsAndPages_FilterSortSkipAndProject()
    {
        var repo = await Seeded();
        Assert.Equal(new[] { 1, 2, 4 }, (await repo.AsAsyncEnumerable(n => n.Stars >= 3)).Select(n => n.Id).Order());
        Assert.Equal(new[] { 3, 5 }, repo.GetList(n => n.Stars < 3).Select(n => n.Id).Order());
        Assert.Empty(await repo.GetListAsync(n => n.Title == "none"));
        Assert.Equal(new[] { "beta", "delta", "alpha" }, repo.GetList(n => n.Stars > 2, Builders<Note>.Sort.Descending(n => n.Stars)).Select(n => n.Title));
        // Ids above 2 are gamma, delta and epsilon, and sorting them descending by title puts
        // epsilon before delta.
        Assert.Equal(new[] { "gamma", "epsilon", "delta" }, (await repo.GetListAsync(n => n.Id > 2, Builders<Note>.Sort.Descending(n => n.Title))).Select(n => n.Title));

        // The arguments are page size, then a zero-based page index: size 2, page 1 skips ids 1
        // and 2.
        Assert.Equal(new[] { 3, 4 }, repo.GetPagedList(n => true, 2, 1, ById).Select(n => n.Id));
        Assert.Equal(new[] { 5 }, (await repo.GetPagedListAsync(n => n.Id > 0, 2, 2, ById)).Select(n => n.Id));
        // Ids above 1 are 2 to 5, so page 1 of size 2 holds ids 4 and 5, projected to their
        // titles.
        Assert.Equal(new[] { "delta", "epsilon" }, repo.GetPagedList(n => n.Id > 1, 2, 1, ById, n => new NoteTitle { Title = n.Title }).Select(n => n.Title));
        Assert.Equal(new[] { "alpha" }, (await repo.GetPagedListAsync(n => n.Tags.Count > 0, 1, 0, Builders<Note>.Sort.Ascending(n => n.Title), n => new NoteTitle { Title = n.Title })).Select(n => n.Title));
    }
}
