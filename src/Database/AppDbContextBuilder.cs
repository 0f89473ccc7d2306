/*
 * Builds the Entity Framework Core model for a DbContext from types found by reflection over
 * ServiceLocator.App.EffectiveTypes. The static constructor runs once and sets up lazy queries for
 * entity candidates (classes implementing IEntity<> or IPrivateModelBuilder, not marked Manual)
 * and for queryable database functions. ConfigureDbContextEntity is called per model build with
 * the context's locator type. It groups candidates for that locator once, caches the result, then
 * registers each entity and applies its no-key, table name, seed data and builder hooks, followed
 * by interceptors and database functions. Hook types are created with Activator.CreateInstance, so
 * they need a parameterless constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using VisionFramework.Core.Database.PostgreSql;

namespace VisionFramework.Core.Database;

/// <summary>
/// Holds only static state built in the static constructor, so every DbContext in the process
/// shares the same scan results and locator cache.
/// </summary>
internal static class AppDbContextBuilder
{
    /// <summary>
    /// A deferred LINQ query rather than a list, so each enumeration (Count, Any, FirstOrDefault in
    /// the seed and builder lookups) re-runs the filter and its reflection checks over
    /// EffectiveTypes.
    /// </summary>
    private static readonly IEnumerable<Type> EntityCorrelationTypes = default!;
    /// <summary>
    /// Keyed by the DbContext locator type and filled lazily by GetDbContextCorrelationType; the
    /// concurrent dictionary lets model builds for several contexts share it.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, DbContextCorrelationType> DbContextLocatorCorrelationTypes = default!;
    /// <summary>
    /// Public static methods of static classes (abstract and sealed in reflection terms) carrying
    /// QueryableFunction and not SuppressSniffer; also a deferred query.
    /// </summary>
    private static readonly IEnumerable<MethodInfo> DbFunctionMethods = default!;
    /// <summary>
    /// Picks the ModelBuilder.Entity overload with no parameters, i.e. the generic
    /// Entity&lt;T&gt;() form, by name and parameter count.
    /// </summary>
    private static readonly MethodInfo ModelBuildEntityMethod = default!;

    /// <summary>
    /// When EffectiveTypes is null it returns early. The dictionary and the Entity method then stay
    /// at their default null, and the two type queries become empty sequences.
    /// </summary>
    static AppDbContextBuilder()
    {
        if (ServiceLocator.App.EffectiveTypes is null)
        {
            Console.WriteLine("[AppDbContextBuilder] App.EffectiveTypes 为空，跳过实体扫描");
            EntityCorrelationTypes = Enumerable.Empty<Type>();
            DbFunctionMethods = Enumerable.Empty<MethodInfo>();
            return;
        }

        // Count() enumerates EffectiveTypes once here purely for the log line.
        Console.WriteLine($"[AppDbContextBuilder] 开始扫描程序集，共找到 {ServiceLocator.App.EffectiveTypes.Count()} 个类型");

        // 实体类型 => 继承 IEntity<>，IPrivateModelBuilder 的类型
        EntityCorrelationTypes = ServiceLocator.App.EffectiveTypes
            .Where(t => t is { IsClass: true, IsAbstract: false, IsGenericType: false, IsInterface: false }
                        && !t.IsDefined(typeof(ManualAttribute), true)
                        && (IsEntityType(t) || typeof(IPrivateModelBuilder).IsAssignableFrom(t)));

    // DbContext 与实体类型相关性 => 增加作用等等..
    DbContextLocatorCorrelationTypes = new ConcurrentDictionary<Type, DbContextCorrelationType>();

    // 实体构建器方法
    ModelBuildEntityMethod = typeof(ModelBuilder).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                                                 .FirstOrDefault(u => u.Name == nameof(ModelBuilder.Entity)
                                                                      && u.GetParameters().Length == 0)!;

    // 数据库函数方法 => 支持使用 IQueryable<TResult> 进行构建条件查询
    DbFunctionMethods = ServiceLocator.App.EffectiveTypes
        .Where(t => t is { IsAbstract: true, IsSealed: true, IsClass: true }
                    && !t.IsDefined(typeof(ManualAttribute), true))
        .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public)
                          .Where(m => !m.IsDefined(typeof(SuppressSnifferAttribute), false)
                                      && m.IsDefined(typeof(QueryableFunctionAttribute), true)));

        // This Count() is the first full run of the entity filter query.
        Console.WriteLine($"[AppDbContextBuilder] 扫描完成，找到 {EntityCorrelationTypes.Count()} 个实体相关类型");
        
        // 记录所有实体类型
        foreach (var type in EntityCorrelationTypes)
        {
            // Types that qualify only through IPrivateModelBuilder are not logged.
            if (IsEntityType(type))
            {
                // Logs the locator type names from IEntity<TLocator>; an entity implementing
                // IEntity<MainLocator> is printed as "EntityName -> MainLocator".
                var entityInterfaces = type.GetInterfaces()
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>))
                    .Select(i => i.GetGenericArguments()[0].Name);
                Console.WriteLine($"[AppDbContextBuilder] 🔍 发现实体: {type.Name} -> {string.Join(", ", entityInterfaces)}");
                
                // 特别关注 AppEntity
                if (type.Name == "AppEntity")
                {
                    // Extra diagnostics fire for any class whose simple name is exactly AppEntity,
                    // whatever its namespace.
                    Console.WriteLine($"[AppDbContextBuilder] 🎯 特别关注 AppEntity:");
                    Console.WriteLine($"[AppDbContextBuilder]   - 完整类名: {type.FullName}");
                    Console.WriteLine($"[AppDbContextBuilder]   - 程序集: {type.Assembly.GetName().Name}");
                    Console.WriteLine($"[AppDbContextBuilder]   - 实现的接口: {string.Join(", ", type.GetInterfaces().Select(i => i.Name))}");
                }
            }
        }
    }

    /// <summary>
    /// 判断类型是否是实体类型（实现了 IEntity<>）
    /// </summary>
    /// <param name="type">类型</param>
    private static bool IsEntityType(Type type)
    {
        // Null yields false instead of throwing.
        if (type == null)
        {
            return false;
        }

        // GetInterfaces includes interfaces inherited from base classes, so an entity whose base
        // class implements IEntity<X> also qualifies.
        return type.GetInterfaces()
            .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>));
    }

    /// <summary>
    /// 配置实体
    /// </summary>
    /// <param name="modelBuilder">模型构建器</param>
    /// <param name="dbContext">数据库上下文</param>
    /// <param name="dbContextLocator">DbContext定位器</param>
    internal static void ConfigureDbContextEntity(ModelBuilder modelBuilder, DbContext dbContext, Type dbContextLocator)
    {
        // 获取与 DbContext 相关的实体类型
        DbContextCorrelationType dbContextCorrelationType = GetDbContextCorrelationType(dbContext, dbContextLocator);

        // 没有定义实体则跳过构建属性
        if (dbContextCorrelationType.EntityTypes.Any())
        {
            // 解析数据库上下文实体
            foreach (Type entityType in dbContextCorrelationType.EntityTypes)
            {
                // Wrapping each entity names the failing type in the message and keeps the
                // original as the inner exception; the first failure stops the whole model build.
                try
                {
                    // 获取指定类型的 EntityTypeBuilder
                    EntityTypeBuilder entityBuilder = modelBuilder.Entity(entityType);

                    // 设置 NoKeyAttribute/NotMappedAttribute 特性，无键
                    if (dbContextCorrelationType.EntityNoKeyTypes.Contains(entityType))
                    {
                        // Types marked NotMapped were put in this set earlier, so they become
                        // keyless (for example database views); the later hooks then work on the
                        // keyless builder.
                        entityBuilder.HasNoKey();
                    }

                    // 配置动态表名
                    ConfigureDynamicTableName(entityBuilder, entityType, dbContext);

                    // 配置种子数据
                    ConfigureSeedData(entityBuilder, entityType, dbContext);

                    // 配置实体类型构建器
                    ConfigureEntityTypeBuilder(entityBuilder, entityType, dbContext);
                }
                catch (System.Exception ex)
                {
                    // Rethrown as InvalidOperationException so the caller sees one exception type
                    // for any configuration error.
                    throw new InvalidOperationException($"配置实体 {entityType.FullName} 失败: {ex.Message}", ex);
                }
            }

            // 自动注入拦截器
            ConfigureEntityInterceptors(modelBuilder, dbContextCorrelationType, dbContext);
        }

        // 配置数据库函数
        ConfigureDbFunctions(modelBuilder, dbContext);
    }

    /// <summary>
    /// 获取和 DbContext 关联的类型集合
    /// </summary>
    /// <param name="dbContext">数据库上下文</param>
    /// <param name="dbContextLocator">DbContext定位器</param>
    private static DbContextCorrelationType GetDbContextCorrelationType(DbContext dbContext, Type dbContextLocator)
    {
        // 通过多数据库上下文定位器查找
        if (DbContextLocatorCorrelationTypes is null)
        {
            // Only reached when the static constructor returned early. The empty result skips
            // entity setup; ConfigureDbFunctions still runs but finds no methods.
            Console.WriteLine("[AppDbContextBuilder] DbContextLocatorCorrelationTypes 未初始化");
            return new DbContextCorrelationType();
        }
        
        // The factory runs once per locator, and later contexts with the same locator reuse the
        // stored grouping regardless of which DbContext instance is passed in.
        return DbContextLocatorCorrelationTypes.GetOrAdd(dbContextLocator, key =>
                                                                    {
                                                                        DbContextCorrelationType dbContextCorrelationType = new();

                                                                        // 检查是否成功初始化
                                                                        if (EntityCorrelationTypes == null || !EntityCorrelationTypes.Any())
                                                                        {
                                                                            // The empty result is cached too, so this locator is
                                                                            // never rescanned.
                                                                            Console.WriteLine($"[AppDbContextBuilder] 没有找到实体相关类型，DbContextLocator: {dbContextLocator.Name}");
                                                                            return dbContextCorrelationType;
                                                                        }

                                                                        // Only candidates whose locator (via IEntity<> or
                                                                        // DbContextAttribute) equals this key are grouped
                                                                        // here.
                                                                        foreach (Type entityType in EntityCorrelationTypes.Where(t => IsEntityForDbContext(t, key)))
                                                                        {
                                                                            // 收集实体类型，注意：只支持 class 实体类型
                                                                            if (IsEntityType(entityType))
                                                                            {
                                                                                // Only IEntity<> implementers become registered
                                                                                // entities; the role checks below apply to every
                                                                                // candidate bound to this locator, so one type can
                                                                                // land in several sets.
                                                                                dbContextCorrelationType.EntityTypes.Add(entityType);

                                                                                // 非映射实体，支持只读，比如：数据库视图
                                                                                if (entityType.IsDefined(typeof(NotMappedAttribute), true))
                                                                                {
                                                                                    dbContextCorrelationType.EntityNoKeyTypes.Add(entityType);
                                                                                }
                                                                            }

                                                                            // 增加实体种子数据类型
                                                                            if (typeof(IEntitySeedData).IsAssignableFrom(entityType))
                                                                            {
                                                                                // Seed data types are recorded per locator here;
                                                                                // ConfigureSeedData itself searches
                                                                                // EntityCorrelationTypes directly.
                                                                                dbContextCorrelationType.EntitySeedDataTypes.Add(entityType);
                                                                                Console.WriteLine($"[AppDbContextBuilder] 注册种子数据类型: {entityType.Name}");
                                                                            }

                                                                            // 增加实体类型构建器
                                                                            if (typeof(IEntityTypeBuilder).IsAssignableFrom(entityType))
                                                                            {
                                                                                dbContextCorrelationType.EntityTypeBuilderTypes.Add(entityType);
                                                                                Console.WriteLine($"[AppDbContextBuilder] 注册实体类型构建器: {entityType.Name}");
                                                                            }

                                                                            // 增加实体拦截器类型
                                                                            if (typeof(IEntityInterceptor).IsAssignableFrom(entityType))
                                                                            {
                                                                                // This set is what ConfigureEntityInterceptors
                                                                                // iterates after all entities are configured.
                                                                                dbContextCorrelationType.EntityInterceptorTypes.Add(entityType);
                                                                                Console.WriteLine($"[AppDbContextBuilder] 注册实体拦截器: {entityType.Name}");
                                                                            }

                                                                            // 添加动态表名类型
                                                                            if (typeof(IEntityDynamicTableName).IsAssignableFrom(entityType))
                                                                            {
                                                                                dbContextCorrelationType.EntityDynamicTableNameTypes.Add(entityType);
                                                                                Console.WriteLine($"[AppDbContextBuilder] 注册动态表名类型: {entityType.Name}");
                                                                            }
                                                                        }

                                                                        // Returned object is stored in the dictionary and
                                                                        // shared by later calls with this locator.
                                                                        return dbContextCorrelationType;
                                                                    });
    }

    /// <summary>
    /// 判断指定的类型是否与数据库上下文相关
    /// </summary>
    /// <param name="entityType">实体类型</param>
    /// <param name="dbContextLocator">DbContext定位器</param>
    private static bool IsEntityForDbContext(Type entityType, Type dbContextLocator)
    {
        // 优先级1：从IEntity<Locator>接口的定位器参数来判断
        Type? entityInterface = entityType.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>));

        // Only the first IEntity<> interface found decides; a type implementing IEntity<> for two
        // locators is matched to just one of them.
        if (entityInterface != null)
        {
            // IEntity带参数的实体：检查接口的泛型参数是否匹配当前DbContext
            Type entityDbContextLocator = entityInterface.GetGenericArguments()[0];
            // When the interface exists, any DbContextAttribute on the type is ignored even if it
            // names another locator.
            return entityDbContextLocator == dbContextLocator;
        }

        // 优先级2：从DbContextAttribute特性判断（兼容IEntity无参版本）
        DbContextAttribute? attribute = entityType.GetCustomAttribute<DbContextAttribute>();
        // A type with neither the interface nor the attribute belongs to no context and is
        // skipped.
        return attribute != null && attribute.DbContextLocator == dbContextLocator;
    }

    /// <summary>
    /// 配置动态表名配置
    /// </summary>
    /// <param name="entityBuilder">实体构建器</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="dbContext">数据库上下文</param>
    private static void ConfigureDynamicTableName(EntityTypeBuilder entityBuilder, Type entityType, DbContext dbContext)
    {
        // A throwaway instance is created on every model build just to ask for the name.
        if (typeof(IEntityDynamicTableName).IsAssignableFrom(entityType))
        {
            // The current DbContext is passed in, so the name can depend on that context instance.
            string? tableName = (Activator.CreateInstance(entityType) as IEntityDynamicTableName)?.GetTableName(dbContext);
            // A null or empty name keeps the default table mapping from conventions.
            if (!string.IsNullOrEmpty(tableName))
            {
                entityBuilder.ToTable(tableName);
            }
        }
    }

    /// <summary>
    /// 配置实体种子数据
    /// </summary>
    /// <param name="entityBuilder">实体构建器</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="dbContext">数据库上下文</param>
    private static void ConfigureSeedData(EntityTypeBuilder entityBuilder, Type entityType, DbContext dbContext)
    {
        // Searches every candidate, not only those bound to this context, for a seed-data type
        // with a generic interface whose first type argument is entityType. The first match wins;
        // a class implementing a seed interface over Order is picked when entityType is Order.
        Type? dataType = EntityCorrelationTypes
            .FirstOrDefault(t => typeof(IEntitySeedData).IsAssignableFrom(t) && t.GetInterfaces()
                                                                                 .Any(i => i.IsGenericType && i.GetGenericArguments()[0] ==
                                                                                     entityType));

        if (dataType is not null)
        {
            // The seed provider gets the context and the builder and returns the rows to insert.
            object?[]? seedData = (Activator.CreateInstance(dataType) as IEntitySeedData)?.HasData(dbContext, entityBuilder);

            // A null result adds no seed data.
            if (seedData is not null)
            {
                entityBuilder.HasData(seedData);
            }
        }
    }

    /// <summary>
    /// 配置实体类型构建器
    /// </summary>
    /// <param name="entityBuilder">实体构建器</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="dbContext">数据库上下文</param>
    private static void ConfigureEntityTypeBuilder(EntityTypeBuilder entityBuilder, Type entityType, DbContext dbContext)
    {
        // Same lookup rule as for seed data: the first candidate implementing IEntityTypeBuilder
        // with entityType as a generic argument.
        Type? typeBuilderType = EntityCorrelationTypes
            .FirstOrDefault(t => typeof(IEntityTypeBuilder).IsAssignableFrom(t) && t.GetInterfaces()
                                                                                    .Any(i => i.IsGenericType && i.GetGenericArguments()[0] ==
                                                                                        entityType));

        // When no builder type is found, the entity keeps only conventions and the earlier steps.
        if (typeBuilderType is not null)
        {
            (Activator.CreateInstance(typeBuilderType) as IEntityTypeBuilder)?.Configure(entityBuilder, dbContext);
        }
    }

    /// <summary>
    /// 配置数据库拦截器
    /// </summary>
    /// <param name="modelBuilder">模型构建器</param>
    /// <param name="dbContextCorrelationType">DbContext相关类型</param>
    /// <param name="dbContext">数据库上下文</param>
    private static void ConfigureEntityInterceptors(ModelBuilder modelBuilder, DbContextCorrelationType dbContextCorrelationType, DbContext dbContext)
    {
        // Runs after all entities are registered, and each interceptor receives the whole
        // ModelBuilder rather than one entity.
        foreach (Type interceptorType in dbContextCorrelationType.EntityInterceptorTypes)
        {
            (Activator.CreateInstance(interceptorType) as IEntityInterceptor)?.Configure(modelBuilder, dbContext);
        }
    }

    /// <summary>
    /// 配置数据库函数
    /// </summary>
    /// <param name="modelBuilder">模型构建器</param>
    /// <param name="dbContext">数据库上下文</param>
    private static void ConfigureDbFunctions(ModelBuilder modelBuilder, DbContext dbContext)
    {
        // Also taken when the static constructor left this as an empty sequence.
        if (!DbFunctionMethods.Any())
        {
            return;
        }

        // A null provider name becomes empty, so the Npgsql check fails and PostgreSQL-specific
        // functions are skipped.
        string providerName = dbContext.Database.ProviderName ?? string.Empty;

        foreach (MethodInfo method in DbFunctionMethods)
        {
            // Skipped methods are logged and never mapped for this provider.
            if (!IsDbFunctionSupported(providerName, method))
            {
                Console.WriteLine($"[AppDbContextBuilder] 跳过 DbFunction {method.Name}，当前提供程序 {providerName} 不支持对应类型映射");
                continue;
            }

            QueryableFunctionAttribute? queryableFunctionAttribute = method.GetCustomAttribute<QueryableFunctionAttribute>();
            if (queryableFunctionAttribute != null)
            {
                // Maps the static method to a database function so LINQ queries on this context
                // can translate calls to it.
                modelBuilder.HasDbFunction(method);
            }
        }
    }

    /// <summary>
    /// Only methods declared on PostgreSqlDbFunctions are restricted. A provider name containing
    /// "Npgsql" in any case accepts them, while a SQL Server provider skips them; methods from
    /// other classes always pass.
    /// </summary>
    private static bool IsDbFunctionSupported(string providerName, MethodInfo method)
    {
        return method.DeclaringType != typeof(PostgreSqlDbFunctions) ||
               providerName.IndexOf("Npgsql", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

/// <summary>
/// Per-locator grouping of candidate types by role; HashSet keeps each type once per role even if
/// seen twice.
/// </summary>
internal class DbContextCorrelationType
{
    public HashSet<Type> EntityTypes { get; set; } = new();
    public HashSet<Type> EntityNoKeyTypes { get; set; } = new();
    public HashSet<Type> EntitySeedDataTypes { get; set; } = new();
    public HashSet<Type> EntityTypeBuilderTypes { get; set; } = new();
    public HashSet<Type> EntityInterceptorTypes { get; set; } = new();
    public HashSet<Type> EntityDynamicTableNameTypes { get; set; } = new();
}
