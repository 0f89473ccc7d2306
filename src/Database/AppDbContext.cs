/*
 * Abstract base DbContext for business databases. When the model is built, it hands entity
 * discovery and query filters to AppDbContextBuilder, using the locator type to choose which
 * entities belong here.
 */
using Microsoft.EntityFrameworkCore;

namespace VisionFramework.Core.Database;

/// <summary>
/// 业务数据库上下文父类
/// </summary>
/// <typeparam name="TDbContext"></typeparam>
public abstract class AppDbContext<TDbContext,TDbContextLocator>: DbContext
    where TDbContext: DbContext
    where TDbContextLocator : class, IDbContextLocator
{
    protected AppDbContext(DbContextOptions<TDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base model configuration runs first, so the builder's entity setup is applied on top
        // of it.
        base.OnModelCreating(modelBuilder);
        //配置数据库上下文实体：自动扫描 + 动态 Query Filter
        AppDbContextBuilder.ConfigureDbContextEntity(modelBuilder,this, typeof(TDbContextLocator));
    }
}
