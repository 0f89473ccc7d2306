/*
 * Defines the shop's locator, a Product entity bound to that locator, a DTO with matching property
 * names for the mapper, the database context, and a startup that creates the database when the app
 * starts.
 */
using Microsoft.EntityFrameworkCore;
using VisionFramework.Core.AppStartup;
using VisionFramework.Core.Database;

namespace VisionFramework.Example;

/// <summary>
/// 商店数据库定位器
/// </summary>
public class ShopLocator : IDbContextLocator
{
}

/// <summary>
/// 商品
/// </summary>
public class Product : IEntity<ShopLocator>
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
}

/// <summary>
/// 商品传输对象
/// </summary>
public class ProductDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
}

/// <summary>
/// 商店数据库上下文
/// </summary>
public class ShopDbContext(DbContextOptions<ShopDbContext> options) : AppDbContext<ShopDbContext, ShopLocator>(options);

/// <summary>
/// 启动时建库
/// </summary>
public class ShopStartup : AppStartup
{
    public override void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        // The context is scoped, so it is taken from a new scope rather than the root provider.
        // EnsureCreated builds the schema only when the database does not exist yet.
        using var scope = app.ApplicationServices.CreateScope();
        scope.ServiceProvider.GetRequiredService<ShopDbContext>().Database.EnsureCreated();
    }
}
