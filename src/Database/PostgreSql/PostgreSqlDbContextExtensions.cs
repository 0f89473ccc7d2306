/*
 * Registers an Entity Framework Core context for PostgreSQL and binds it to a locator type through
 * RegisterDbContext. UsePostgreSql applies the same provider setup to an options builder that the
 * caller already holds. Both methods turn on NetTopologySuite spatial mapping and retry on failure
 * first, then run the caller's callbacks, so those callbacks can add to or override the defaults.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using VisionFramework.Core.DependencyInjection;
using VisionFramework.Core.Extensions;

namespace VisionFramework.Core.Database.PostgreSql;

/// <summary>
/// PostgreSQL DbContext 注册扩展
/// </summary>
public static class PostgreSqlDbContextExtensions
{
    /// <summary>
    /// 注册一个绑定到 <see cref="IDbContextLocator"/> 的 PostgreSQL DbContext。
    /// 支持通过重载参数分别传入 PostgreSQL Provider 配置和通用 DbContext 配置。
    /// </summary>
    public static IServiceCollection AddPostgreSqlDbContext<TDbContext, TDbContextLocator>(this IServiceCollection services,
        string connectionString,
        Action<NpgsqlDbContextOptionsBuilder>? npgsqlOptionsAction = null,
        Action<DbContextOptionsBuilder>? optionsBuilderAction = null)
        where TDbContext : DbContext
        where TDbContextLocator : class, IDbContextLocator
    {
        services.AddDbContext<TDbContext>(options =>
        {
            options.UseNpgsql(connectionString, npgsqlOptions =>
            {
                // 统一接入 PostGIS / NetTopologySuite
                npgsqlOptions.UseNetTopologySuite();

                // 默认启用重试
                npgsqlOptions.EnableRetryOnFailure();

                // The caller's Npgsql callback runs after the spatial and retry defaults, so any
                // setting it changes replaces the default.
                npgsqlOptionsAction?.Invoke(npgsqlOptions);
            });
            // General options run after UseNpgsql has configured the provider, inside the same
            // AddDbContext configuration delegate.
            optionsBuilderAction?.Invoke(options);
        });

        // This binding comes after AddDbContext, so the context type is already registered when it
        // is tied to TDbContextLocator.
        services.RegisterDbContext<TDbContext, TDbContextLocator>();

        return services;
    }

    /// <summary>
    /// 在已有 DbContextOptionsBuilder 上配置 PostgreSQL Provider。
    /// </summary>
    public static DbContextOptionsBuilder UsePostgreSql(this DbContextOptionsBuilder options,
        string connectionString,
        Action<NpgsqlDbContextOptionsBuilder>? npgsqlOptionsAction = null)
    {
        // These defaults repeat those in AddPostgreSqlDbContext, so a change to one should be made
        // in both to keep every context configured alike.
        options.UseNpgsql(connectionString, npgsqlOptions =>
        {
            npgsqlOptions.UseNetTopologySuite();
            npgsqlOptions.EnableRetryOnFailure();
            npgsqlOptionsAction?.Invoke(npgsqlOptions);
        });

        return options;
    }
}
