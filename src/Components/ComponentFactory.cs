/*
 * Maps component types to enum values and back, and looks up a constructor delegate for a given
 * ComponentType.
 */
using System;

namespace CalvaVo.Components;

internal static class ComponentFactory
{
    /// <summary>
    /// Indexed by the enum's integer value, so each delegate's position must match its enum value.
    /// The data argument is ignored by the Transform entry.
    /// </summary>
    static readonly Func<SceneEntity, object, Component>[] _creationFunctions = new Func<SceneEntity, object, Component>[]
    {
        (SceneEntity entity, object data) => new Transform(entity),
    };

    public static Func<SceneEntity, object, Component> GetCreationFunction(ComponentType componentType)
    {
        // An enum value past the array's end throws IndexOutOfRangeException.
        return _creationFunctions[(int)componentType];
    }

    public static ComponentType ToEnumType(this Component component)
    {
        return component switch
        {
            Transform => ComponentType.Transform,
            _ => throw new ArgumentException("Unknown component type")
        };
    }
}
