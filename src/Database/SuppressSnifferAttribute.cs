/*
 * Excludes a method from function scanning even when it carries QueryableFunction.
 */
using System;

namespace VisionFramework.Core.Database;

/// <summary>
/// 忽略构建器方法 / 属性
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class SuppressSnifferAttribute : Attribute
{
    public SuppressSnifferAttribute()
    {
    }
}
