using System;
using System.Reflection;

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// Reaches the project's private members: where Mono stops a web part (see NOTES.md) the tests run its own
    /// methods behind that point, and set the fields SharePoint's editor zone would.
    /// </summary>
    internal static class Reflect
    {
        /// <summary>
        /// DeclaredOnly makes each lookup see one type alone; the loops walk the base types
        /// themselves, which also reaches private members of base classes.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Calls the method of the target's type or a base type; its own exception comes out as it is.</summary>
        public static object Call(object target, string name, params object[] args)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                // A lookup by name alone throws AmbiguousMatchException if the type declares
                // overloads of that name.
                MethodInfo method = type.GetMethod(name, All);
                if (method == null)
                    continue;
                // Unwraps the TargetInvocationException so a test sees the member's own exception
                // type.
                try { return method.Invoke(target, args); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
            }
            throw new MissingMethodException(name);
        }

        /// <summary>The value of the property or field of the target's type or a base type.</summary>
        public static object Get(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                // A property is tried before a field of the same type, and the most derived type's
                // member wins.
                PropertyInfo property = type.GetProperty(name, All);
                if (property != null)
                    return property.GetValue(target, null);
                FieldInfo field = type.GetField(name, All);
                if (field != null)
                    return field.GetValue(target);
            }
            throw new MissingMemberException(name);
        }

        /// <summary>Sets the field of the target's type or a base type.</summary>
        public static void Set(object target, string name, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                // Only fields are set; a property of that name is not found here.
                FieldInfo field = type.GetField(name, All);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return;
                }
            }
            throw new MissingFieldException(name);
        }
    }
}
