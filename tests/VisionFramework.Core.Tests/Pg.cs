/*
 * Builds connection strings and service providers for the tests that need PostgreSQL, dropping and
 * recreating each named database before handing the provider back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using VisionFramework.Core.Database;
using VisionFramework.Core.Database.PostgreSql;
using VisionFramework.Core.Extensions;

// 测试共用 App 的静态状态（ServiceProvider、AppStartups），按顺序运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisionFramework.Core.Tests;

/// <summary>
/// 测试用 PostgreSQL 连接：环境变量 VISIONFRAMEWORK_PG 指向本机服务器
/// </summary>
internal static class Pg
{
    /// <summary>
    /// The Database property overrides any database named in the environment string, so each caller
    /// gets its own database on the same server.
    /// </summary>
    public static string Connection(string database) =>
        new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("VISIONFRAMEWORK_PG")
            ?? "Host=localhost;Username=postgres;Password=postgres") { Database = database }.ToString();

    /// <summary>
    /// 按应用的方式注册核心服务与一个上下文，并重建其数据库
    /// </summary>
    public static ServiceProvider Services<TDbContext, TLocator>(string database)
        where TDbContext : DbContext where TLocator : class, IDbContextLocator
    {
        var services = new ServiceCollection().AddVisionFrameworkCore()
            .AddPostgreSqlDbContext<TDbContext, TLocator>(Connection(database));
        var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TDbContext>().Database;
        // Dropping first removes data left by an earlier run, and EnsureCreated then builds the
        // schema with its seed rows. The caller owns the returned provider and disposes it.
        db.EnsureDeleted();
        db.EnsureCreated();
        return provider;
    }
}
