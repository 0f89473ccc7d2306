/*
 * Declares entities, type builders, seed data, an interceptor and database functions for
 * ModelLocator, a BrokenLocator whose type builder throws, and three contexts that build their
 * models from them. The tests build these models on PostgreSQL through Pg.Services, or directly on
 * SQLite. They check which types, keys, annotations and functions each model gets. City takes its
 * rows from CitySeedData, its column shape from CityTypeBuilder and its table name from
 * GetTableName. CityName reads that table through raw SQL, so these pieces must agree.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NetTopologySuite.Geometries;
using VisionFramework.Core.Database;
using VisionFramework.Core.Database.PostgreSql;

namespace VisionFramework.Core.Tests;

public class ModelLocator : IDbContextLocator { }

public class SqliteLocator : IDbContextLocator { }

public class City : IEntity<ModelLocator>, IEntityDynamicTableName
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public Point Location { get; set; } = null!;
    /// <summary>
    /// For ModelDbContext this gives "city_of_modeldbcontext", the name that the raw SQL in
    /// CityNameTypeBuilder and in the seeding test queries directly; another context type gives
    /// another table.
    /// </summary>
    public string GetTableName(DbContext dbContext) => "city_of_" + dbContext.GetType().Name.ToLowerInvariant();
}

/// <summary>
/// The first test expects this type in the model, but with no primary key; its rows come from the
/// SQL query that CityNameTypeBuilder sets.
/// </summary>
[NotMapped]
public class CityName : IEntity<ModelLocator>
{
    public string Name { get; set; } = "";
}

/// <summary>
/// The first test expects this type to stay out of the model, although it implements
/// IEntity&lt;ModelLocator&gt;.
/// </summary>
[Manual]
public class ManualThing : IEntity<ModelLocator>
{
    public int Id { get; set; }
}

public class CitySeedData : IEntitySeedData<City>
{
    /// <summary>
    /// The ids are fixed, so the seeding test can order by Id and expect Paris, London, Berlin.
    /// SRID 4326 makes X and Y longitude and latitude in degrees.
    /// </summary>
    public object[] HasData(DbContext dbContext, Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder entityBuilder) =>
    [
        new City { Id = 1, Name = "Paris", Location = new Point(2.35, 48.86) { SRID = 4326 } },
        new City { Id = 2, Name = "London", Location = new Point(-0.13, 51.51) { SRID = 4326 } },
        new City { Id = 3, Name = "Berlin", Location = new Point(13.4, 52.52) { SRID = 4326 } },
    ];
}

public class CityTypeBuilder : IEntityTypeBuilder<City>
{
    public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder entityBuilder, DbContext dbContext) =>
        entityBuilder.Property(nameof(City.Name)).HasColumnName("city_name").HasMaxLength(20);
}

public class CityNameTypeBuilder : IEntityTypeBuilder<CityName>
{
    public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder entityBuilder, DbContext dbContext) =>
        entityBuilder.ToSqlQuery("SELECT city_name AS \"Name\" FROM city_of_modeldbcontext");
}

/// <summary>
/// The locator in this attribute limits the interceptor to ModelLocator's context: the first test
/// finds the "intercepted" annotation on ModelDbContext's model and none on RepoDbContext's.
/// </summary>
[DbContext(typeof(ModelLocator))]
public class ModelInterceptor : IEntityInterceptor, IPrivateModelBuilder
{
    public void Configure(ModelBuilder modelBuilder, DbContext dbContext) => modelBuilder.HasAnnotation("intercepted", dbContext.GetType().Name);
}

public static class ModelFunctions
{
    /// <summary>
    /// The bodies only throw. Inside a LINQ query a call becomes SQL upper, as the PostGIS test's
    /// upper-case LONDON and PARIS show.
    /// </summary>
    [QueryableFunction, DbFunction("upper", IsBuiltIn = true)]
    public static string Upper(string text) => throw new NotSupportedException();

    /// <summary>
    /// Unlike Upper, this method carries SuppressSniffer, and the function test expects it to be
    /// missing from the Npgsql model.
    /// </summary>
    [QueryableFunction, SuppressSniffer, DbFunction("lower", IsBuiltIn = true)]
    public static string Lower(string text) => throw new NotSupportedException();
}

public class BrokenLocator : IDbContextLocator { }

public class BrokenThing : IEntity<BrokenLocator>
{
    public int Id { get; set; }
}

public class BrokenThingTypeBuilder : IEntityTypeBuilder<BrokenThing>
{
    /// <summary>
    /// Building BrokenDbContext's model runs this, and the first test expects the
    /// NotSupportedException back as the InnerException of an InvalidOperationException.
    /// </summary>
    public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder entityBuilder, DbContext dbContext) =>
        throw new NotSupportedException("broken type builder");
}

public class BrokenDbContext(DbContextOptions<BrokenDbContext> options) : AppDbContext<BrokenDbContext, BrokenLocator>(options);

public class ModelDbContext(DbContextOptions<ModelDbContext> options) : AppDbContext<ModelDbContext, ModelLocator>(options);

/// <summary>
/// Its locator has no entities here. The function test uses it to show that scanned functions such
/// as Upper appear on SQLite, while the PostGIS functions do not.
/// </summary>
public class SqliteModelDbContext(DbContextOptions<SqliteModelDbContext> options) : AppDbContext<SqliteModelDbContext, SqliteLocator>(options);

public class ModelBuildingTests
{
    [Fact]
    public void Model_TakesItsLocatorsEntities_KeylessNotMapped_NoManual_ItsOwnInterceptor_AndReportsAFailingBuilder()
    {
        using var provider = Pg.Services<ModelDbContext, ModelLocator>("vf_model_rules");
        using var scope = provider.CreateScope();
        var model = scope.ServiceProvider.GetRequiredService<ModelDbContext>().Model;

        Assert.NotNull(model.FindEntityType(typeof(City))?.FindPrimaryKey());
        Assert.Null(model.FindEntityType(typeof(Person)));
        Assert.Null(model.FindEntityType(typeof(ManualThing)));
        Assert.Null(model.FindEntityType(typeof(CityName))!.FindPrimaryKey());
        Assert.Equal(nameof(ModelDbContext), model["intercepted"]);

        using var repoProvider = Pg.Services<RepoDbContext, RepoLocator>("vf_model_other");
        using var repoScope = repoProvider.CreateScope();
        var otherModel = repoScope.ServiceProvider.GetRequiredService<RepoDbContext>().Model;
        Assert.Null(otherModel["intercepted"]);
        Assert.Null(otherModel.FindEntityType(typeof(City)));

        // SQLite in memory needs no server; reading Model is enough to run the failing type
        // builder.
        var broken = new DbContextOptionsBuilder<BrokenDbContext>().UseSqlite("Data Source=:memory:").Options;
        var error = Assert.Throws<InvalidOperationException>(() => new BrokenDbContext(broken).Model);
        Assert.IsType<NotSupportedException>(error.InnerException);
    }

    [Fact]
    public async Task Model_SeedsRows_NamesTable_AppliesTypeBuilders_AndUsePostgreSqlReadsThem()
    {
        using var provider = Pg.Services<ModelDbContext, ModelLocator>("vf_model_data");
        using var scope = provider.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IRepository<City, ModelLocator>>();

        // Ordering by Id gives seed order. The expected names show that the seed rows landed in
        // city_of_modeldbcontext under city_name.
        var rawNames = await repo.SqlQueryAsync<string>("SELECT city_name AS \"Value\" FROM city_of_modeldbcontext ORDER BY \"Id\"");
        Assert.Equal(new[] { "Paris", "London", "Berlin" }, rawNames);
        var views = scope.ServiceProvider.GetRequiredService<IRepository<CityName, ModelLocator>>();
        Assert.Equal(new[] { "Berlin", "London", "Paris" }, views.Entities.OrderBy(c => c.Name).Select(c => c.Name));

        // 21 characters is one over the limit set in CityTypeBuilder, so the database rejects the
        // row when it is saved.
        repo.Insert(new City { Name = new string('x', 21), Location = new Point(0, 0) { SRID = 4326 } });
        Assert.Throws<DbUpdateException>(() => repo.SaveNow());

        var options = new DbContextOptionsBuilder<ModelDbContext>();
        // A context configured outside the container with UsePostgreSql must still find the seeded
        // table; three rows are expected.
        options.UsePostgreSql(Pg.Connection("vf_model_data"));
        using var direct = new ModelDbContext(options.Options);
        Assert.Equal(3, direct.Set<City>().Count());
    }

    [Fact]
    public void DbFunctions_ComeFromTheScan_AndPostGisOnlyOnNpgsql()
    {
        var upper = typeof(ModelFunctions).GetMethod(nameof(ModelFunctions.Upper))!;
        var lower = typeof(ModelFunctions).GetMethod(nameof(ModelFunctions.Lower))!;
        var distance = typeof(PostgreSqlDbFunctions).GetMethod(nameof(PostgreSqlDbFunctions.ST_Distance))!;

        var options = new DbContextOptionsBuilder<ModelDbContext>();
        options.UsePostgreSql(Pg.Connection("vf_unused"));
        // Only the model is built here; no query runs against vf_unused.
        var npgsqlModel = new ModelDbContext(options.Options).Model;
        Assert.NotNull(npgsqlModel.FindDbFunction(upper));
        Assert.Null(npgsqlModel.FindDbFunction(lower));
        Assert.NotNull(npgsqlModel.FindDbFunction(distance));

        var sqlite = new DbContextOptionsBuilder<SqliteModelDbContext>().UseSqlite("Data Source=:memory:").Options;
        var sqliteModel = new SqliteModelDbContext(sqlite).Model;
        Assert.NotNull(sqliteModel.FindDbFunction(upper));
        Assert.Null(sqliteModel.FindDbFunction(distance));
    }

    [Fact]
    public void PostGisFunctions_TranslateInLinq_AndThrowWhenCalledDirectly()
    {
        using var provider = Pg.Services<ModelDbContext, ModelLocator>("vf_model_postgis");
        using var scope = provider.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IRepository<City, ModelLocator>>();

        // Distances are in degrees around (2, 48): Paris is about 0.93 away and London about 4.1,
        // both inside 5.0, while Berlin, at about 12.3, is left out.
        var near = repo.Where(c => PostgreSqlDbFunctions.ST_DWithin(c.Location,
                PostgreSqlDbFunctions.ST_SetSRID(PostgreSqlDbFunctions.ST_MakePoint(2.0, 48.0), 4326), 5.0))
            .OrderBy(c => c.Name)
            .Select(c => ModelFunctions.Upper(c.Name) + " " + PostgreSqlDbFunctions.ST_AsText(c.Location))
            .ToList();
        Assert.Equal(new[] { "LONDON POINT(-0.13 51.51)", "PARIS POINT(2.35 48.86)" }, near);

        // Called directly rather than translated in a query, the function throws
        // NotSupportedException.
        Assert.Throws<NotSupportedException>(() => PostgreSqlDbFunctions.ST_AsText(new Point(1, 2)));
    }
}
