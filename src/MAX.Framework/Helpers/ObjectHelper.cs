/*
 * Sets a property on an object through a lambda that names it. The value is written only when the
 * runtime type has a public property of that name with a setter, public or not, and that property
 * carries none of the given attribute types. Each lookup result is cached under a key built from
 * the runtime type, the selector text and the attribute names, so repeat calls skip reflection.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace MAX.Framework.Helpers;

public static class ObjectHelper
{
    /// <summary>
    /// A null result is cached too, so a key that once found nothing is never looked up again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PropertyInfo?>
        CachedObjectProperties = new();
    public static void TrySetProperty<TObject, TValue>(
        TObject? obj,
        Expression<Func<TObject, TValue>> propertySelector,
        Func<TValue?> valueFactory,
        params Type[]? ignoreAttributeTypes)
    {
        TrySetProperty(obj, propertySelector,
            _ => valueFactory(),
            ignoreAttributeTypes);
    }

    public static void TrySetProperty<TObject, TValue>(
        TObject? obj,
        Expression<Func<TObject, TValue>> propertySelector,
        Func<TObject, TValue?> valueFactory,
        params Type[]? ignoreAttributeTypes)
    {
        // A null obj gives a key starting with "-". Its lookup finds nothing, and that null is
        // then cached under this key.
        var cacheKey = $"{obj?.GetType().FullName}" +
                       $"-{propertySelector}-" +
                       $"{(ignoreAttributeTypes is not null ? "-" + 
                            string.Join("-", ignoreAttributeTypes.Select(x => x.FullName))
                            : "")}";

        var propertyInfo = CachedObjectProperties.GetOrAdd(cacheKey,
            _ =>
            {
                // Only a member-access body is handled. Matching is by member name on the runtime
                // type, so x => x.A.B looks for a property named B on obj itself.
                if (propertySelector.Body.NodeType == ExpressionType.MemberAccess)
                {
                    var memberExpression = (MemberExpression)propertySelector.Body;

                    var propInfo = obj?.GetType().GetProperties().FirstOrDefault(
                        x => x.Name == memberExpression.Member.Name
                            && x.GetSetMethod(nonPublic: true) is not null);
                    if (propInfo is null)
                    {
                        return null;
                    }
                    
                    var hasIgnoreAttribute = ignoreAttributeTypes?.Any(
                        ignoreAttribute => propInfo.IsDefined(ignoreAttribute,
                            inherit: true)) ?? false;
                    
                    return hasIgnoreAttribute ? null : propInfo;
                }

                return null;
            });

        // valueFactory runs only when a property was found.
        propertyInfo?.SetValue(obj, valueFactory(obj));
    }
}
