/*
 * Declares static stubs for PostGIS functions in EF Core LINQ queries: each DbFunction attribute
 * names the SQL function, and IsBuiltIn makes EF Core emit that name without a schema. The bodies
 * only throw with TranslationHint, so a direct call, or one left for the client to run, fails.
 * Methods on a class that is not a DbContext still need HasDbFunction registration, as the example
 * above shows.
 */
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;

namespace VisionFramework.Core.Database.PostgreSql;

/// <summary>
/// PostgreSQL/PostGIS 数据库函数
/// </summary>
/// <remarks>
/// 此类定义的方法仅用于 EF Core 的 LINQ 表达式转换，不能直接调用执行。
/// 这些方法会被翻译成 SQL 函数在数据库中执行。
/// <para>
/// 使用前提：在 Program.cs 中调用 UseNetTopologySuite() 配置 PostGIS 支持
/// </para>
/// </remarks>
/// <example>
/// 在 ApplicationDbContext 中注册：
/// <code>
/// protected override void OnModelCreating(ModelBuilder modelBuilder)
/// {
///     base.OnModelCreating(modelBuilder);
///
///     modelBuilder.HasDbFunction(typeof(PostgreSqlDbFunctions)
///         .GetMethod(nameof(PostgreSqlDbFunctions.ST_Distance)));
/// }
/// </code>
/// </example>
public static class PostgreSqlDbFunctions
{
    /// <summary>
    /// 提示信息：这些方法仅用于 EF Core 表达式翻译
    /// </summary>
    private const string TranslationHint = "PostGIS 函数仅用于 EF Core 表达式翻译，请勿在客户端直接调用。";

    /// <summary>
    /// 计算两个几何图形之间的距离
    /// </summary>
    /// <param name="first">第一个几何图形</param>
    /// <param name="second">第二个几何图形</param>
    /// <returns>两个几何图形之间的距离</returns>
    /// <example>
    /// var nearbyOrders = await _context.Orders
    ///     .Where(o => PostgreSqlDbFunctions.ST_Distance(o.Position, driverPosition) < 5000)
    ///     .ToListAsync();
    /// </example>
    [DbFunction("ST_Distance", IsBuiltIn = true)]
    [QueryableFunction]
    public static double ST_Distance(Geometry first, Geometry second)
    {
        // Result is in the units of the inputs' spatial reference: degrees for geometry in SRID
        // 4326, meters for a meter-based projected SRID.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 判断两个几何图形是否在指定距离内
    /// </summary>
    /// <param name="first">第一个几何图形</param>
    /// <param name="second">第二个几何图形</param>
    /// <param name="distance">距离阈值</param>
    /// <returns>true 如果两个几何图形之间的距离小于指定距离</returns>
    /// <remarks>
    /// 比使用 ST_Distance 更高效，因为它可以利用空间索引。
    /// </remarks>
    /// <example>
    /// var nearbyOrders = await _context.Orders
    ///     .Where(o => PostgreSqlDbFunctions.ST_DWithin(o.Position, driverPosition, 5000))
    ///     .ToListAsync();
    /// </example>
    [DbFunction("ST_DWithin", IsBuiltIn = true)]
    [QueryableFunction]
    public static bool ST_DWithin(Geometry first, Geometry second, double distance)
    {
        // distance uses the units of the inputs' spatial reference, as for ST_Distance; both
        // geometries must carry the same SRID or PostGIS raises an error.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 判断两个几何图形是否相交
    /// </summary>
    /// <param name="first">第一个几何图形</param>
    /// <param name="second">第二个几何图形</param>
    /// <returns>true 如果两个几何图形相交</returns>
    [DbFunction("ST_Intersects", IsBuiltIn = true)]
    [QueryableFunction]
    public static bool ST_Intersects(Geometry first, Geometry second)
    {
        // True when the shapes share any point, even when they only touch at a boundary; disjoint
        // shapes give false.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 判断一个几何图形是否包含另一个几何图形
    /// </summary>
    /// <param name="container">容器几何图形</param>
    /// <param name="target">目标几何图形</param>
    /// <returns>true 如果容器包含目标</returns>
    [DbFunction("ST_Contains", IsBuiltIn = true)]
    [QueryableFunction]
    public static bool ST_Contains(Geometry container, Geometry target)
    {
        // Argument order matters: ST_Contains(a, b) equals ST_Within(b, a), and a target lying
        // only on the container's boundary is not contained.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 判断一个几何图形是否在另一个几何图形内部
    /// </summary>
    /// <param name="inner">内部几何图形</param>
    /// <param name="outer">外部几何图形</param>
    /// <returns>true 如果内部图形在外部图形内</returns>
    [DbFunction("ST_Within", IsBuiltIn = true)]
    [QueryableFunction]
    public static bool ST_Within(Geometry inner, Geometry outer)
    {
        // Mirror of ST_Contains with the arguments swapped; a point lying on outer's boundary
        // gives false.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 创建几何图形的缓冲区
    /// </summary>
    /// <param name="geometry">原始几何图形</param>
    /// <param name="distance">缓冲距离</param>
    /// <returns>缓冲区几何图形</returns>
    [DbFunction("ST_Buffer", IsBuiltIn = true)]
    [QueryableFunction]
    public static Geometry ST_Buffer(Geometry geometry, double distance)
    {
        // distance is in the SRID's units; a negative distance shrinks a polygon and can yield an
        // empty geometry.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 计算几何图形的面积（多边形）
    /// </summary>
    /// <param name="geometry">多边形几何图形</param>
    /// <returns>面积</returns>
    [DbFunction("ST_Area", IsBuiltIn = true)]
    [QueryableFunction]
    public static double ST_Area(Geometry geometry)
    {
        // Result is in the SRID's squared units; points and lines give 0.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 计算几何图形的长度（线字符串）
    /// </summary>
    /// <param name="geometry">线字符串几何图形</param>
    /// <returns>长度</returns>
    [DbFunction("ST_Length", IsBuiltIn = true)]
    [QueryableFunction]
    public static double ST_Length(Geometry geometry)
    {
        // Only linear geometries have a length; polygons and points give 0.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 将几何图形转换为 WKT 字符串
    /// </summary>
    /// <param name="geometry">几何图形</param>
    /// <returns>WKT 字符串</returns>
    [DbFunction("ST_AsText", IsBuiltIn = true)]
    [QueryableFunction]
    public static string ST_AsText(Geometry geometry)
    {
        // The WKT text carries no SRID, so the reference system is lost in the string.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 将几何图形转换为 WKB
    /// </summary>
    /// <param name="geometry">几何图形</param>
    /// <returns>WKB 字节数组</returns>
    [DbFunction("ST_AsBinary", IsBuiltIn = true)]
    [QueryableFunction]
    public static byte[] ST_AsBinary(Geometry geometry)
    {
        // Standard WKB carries no SRID, so the reference system must be tracked separately.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 从 WKT 字符串创建几何图形
    /// </summary>
    /// <param name="wkt">WKT 字符串</param>
    /// <param name="srid">空间参考系统标识（默认 4326）</param>
    /// <returns>几何图形</returns>
    [DbFunction("ST_GeomFromText", IsBuiltIn = true)]
    [QueryableFunction]
    public static Geometry ST_GeomFromText(string wkt, int srid = 4326)
    {
        // A call that omits srid still translates with 4326, since C# writes the default value
        // into the expression tree as a constant argument.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 从 GeoJSON 字符串创建几何图形
    /// </summary>
    /// <param name="geoJson">GeoJSON 字符串</param>
    /// <returns>几何图形</returns>
    [DbFunction("ST_GeomFromGeoJSON", IsBuiltIn = true)]
    [QueryableFunction]
    public static Geometry ST_GeomFromGeoJson(string geoJson)
    {
        // The C# name differs in casing from the SQL name; only the name in the DbFunction
        // attribute reaches the generated SQL.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 创建点几何图形
    /// </summary>
    /// <param name="longitude">经度</param>
    /// <param name="latitude">纬度</param>
    /// <returns>点几何图形</returns>
    /// <example>
    /// var nearbyOrders = await _context.Orders
    ///     .Where(o => PostgreSqlDbFunctions.ST_DWithin(
    ///         o.DeliveryPosition,
    ///         PostgreSqlDbFunctions.ST_MakePoint(driverLng, driverLat),
    ///         5
    ///     ))
    ///     .ToListAsync();
    /// </example>
    [DbFunction("ST_MakePoint", IsBuiltIn = true)]
    [QueryableFunction]
    public static Point ST_MakePoint(double longitude, double latitude)
    {
        // Longitude comes first as X and latitude second as Y; the point has no SRID, so wrap it
        // in ST_SetSRID before comparing it with a column that has one.
        throw new NotSupportedException(TranslationHint);
    }

    /// <summary>
    /// 设置几何图形的空间参考系统标识
    /// </summary>
    /// <param name="geometry">几何图形</param>
    /// <param name="srid">空间参考系统标识</param>
    /// <returns>设置了 SRID 的几何图形</returns>
    [DbFunction("ST_SetSRID", IsBuiltIn = true)]
    [QueryableFunction]
    public static Geometry ST_SetSRID(Geometry geometry, int srid)
    {
        // Only labels the geometry with srid; the coordinates are not transformed into the new
        // system.
        throw new NotSupportedException(TranslationHint);
    }
}
