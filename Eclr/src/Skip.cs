/*
 * Declares three marker attributes that carry no data, each itself tagged with Skip: SkipAttribute
 * for methods, structs, classes, fields and assemblies, and ReadOnlyAttribute and RetainAttribute
 * for fields only.
 */
namespace Eclr
{
    using System;
    using System.Reflection;

    [Skip]
    [AttributeUsage(AttributeTargets.Method|AttributeTargets.Struct|AttributeTargets.Class|AttributeTargets.Field|AttributeTargets.Assembly)]
    public class SkipAttribute : Attribute
    {
        public SkipAttribute()
        {
        }
    }

    [Skip]
    [AttributeUsage(AttributeTargets.Field)]
    public class ReadOnlyAttribute : Attribute
    {
        public ReadOnlyAttribute()
        {
        }
    }

    [Skip]
    [AttributeUsage(AttributeTargets.Field)]
    public class RetainAttribute : Attribute
    {
        public RetainAttribute()
        {
        }
    }
}
