/*
 * Marker for classes that automatic entity and database-function scanning must skip.
 */
using System;

namespace VisionFramework.Core.Database;

/// <summary>
/// 手动配置特性
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ManualAttribute : Attribute
{
    public ManualAttribute() { }
}
