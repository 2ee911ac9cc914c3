using System.Globalization;
using System.Linq;
using System.Reflection;

namespace EtabsWebBridge;

/// <summary>
/// Runs calls on a COM object's own interface (IDispatch) instead of its vtable, so a call
/// that needs one more interface than the object gives only for IDispatch still works.
/// </summary>
/// <remarks>
/// Where ETABS refuses a QueryInterface to the API's generated interfaces (E_NOINTERFACE),
/// CSiAPIv1.dll's vtable calls fail even though the object is reachable and has a model.
/// This class hands every call to Type.InvokeMember instead, which binds by name, and
/// converts the answers to the types the API declares.
/// </remarks>
public class LateBound : System.Reflection.DispatchProxy
{
    // Set by Wrap right after the proxy is created.
    private object? _target;

    /// <summary>A late-bound proxy presenting <c>target</c> as <c>T</c> (T's members bind by name on the COM side).</summary>
    public static T Wrap<T>(object target) where T : class
        => (T)Wrap(typeof(T), target);

    /// <summary>A late-bound proxy presenting <c>target</c> as the interface <c>api</c>; every member binds by name on the COM side, so its vtable is never needed.</summary>
    public static object Wrap(Type api, object target)
    {
        // DispatchProxy.Create needs compile-time generic arguments, so it is closed over api at
        // runtime; api must be an interface.
        var proxy = CreateProxy.MakeGenericMethod(api, typeof(LateBound)).Invoke(null, null)!;
        ((LateBound)proxy)._target = target;
        return proxy;
    }

    /// <summary>DispatchProxy.Create&lt;T, TProxy&gt;(), found by its shape so it can be closed over a runtime type.</summary>
    private static readonly System.Reflection.MethodInfo CreateProxy =
        typeof(DispatchProxy).GetMethods().First(m =>
            m.Name == "Create" && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 2 && m.GetParameters().Length == 0);

    // Per proxy: objects already read from this COM object's properties, by property name.
    private readonly Dictionary<string, object?> _objects = new(StringComparer.Ordinal);

    /// <summary>Used by DispatchProxy to create the proxy.</summary>
    public LateBound()
    {
    }

    /// <inheritdoc />
    /// <remarks>
    /// Every member on the API's interface binds, by name, to the COM object.
    /// <para>
    /// Getters without parameters are read as COM properties, and the objects they return are
    /// cached per proxy. Setters and indexed getters go to the property too; everything else is
    /// invoked as a method. By-ref arguments are copied back to the caller after conversion.
    /// </para>
    /// </remarks>
    protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
    {
        if (method == null)
            return null;

        args ??= [];
        var parameters = method.GetParameters();
        // Only the COM object's type is needed, since InvokeMember goes through IDispatch on it.
        var target = _target!.GetType();

        // A property's accessors: the COM object knows the property by its name without the prefix.
        var getter = method.IsSpecialName && method.Name.StartsWith("get_", StringComparison.Ordinal);
        var setter = method.IsSpecialName && method.Name.StartsWith("set_", StringComparison.Ordinal);

        // A getter without parameters is read as a property and cached; one that takes arguments
        // is read below, uncached.
        if (getter && parameters.Length == 0)
        {
            var property = method.Name[4..];
            if (_objects.TryGetValue(property, out var cached))
                return cached;

            var got = FromCom(target.InvokeMember(property, BindingFlags.GetProperty,
                Type.DefaultBinder, _target, null), method.ReturnType);
            // Only interface results are cached, so the same sub-object proxy comes back each time
            // while scalar properties are read fresh.
            if (method.ReturnType.IsInterface && got is not null)
                _objects[property] = got;
            return got;
        }

        // A copy, so by-ref results can be converted back into the caller's arguments.
        var passed = (object?[])args.Clone();
        ParameterModifier[]? byRef = null;
        if (parameters.Any(p => p.ParameterType.IsByRef))
        {
            var modifier = new ParameterModifier(parameters.Length);
            for (int i = 0; i < parameters.Length; i++)
                modifier[i] = parameters[i].ParameterType.IsByRef;
            byRef = [modifier];
        }

        // A setter, or a getter with arguments (an indexed property), binds as the property itself:
        // the COM object has no method named with the accessor prefix.
        object? value = target.InvokeMember(getter || setter ? method.Name[4..] : method.Name,
            getter ? BindingFlags.GetProperty : setter ? BindingFlags.SetProperty : BindingFlags.InvokeMethod,
            Type.DefaultBinder, _target, passed, byRef, null, null);

        // Out values are converted to the declared element type; for example a double[] out
        // parameter returned as an object[] SAFEARRAY becomes double[].
        for (int i = 0; i < parameters.Length && i < args.Length; i++)
            if (parameters[i].ParameterType.IsByRef)
                args[i] = FromCom(passed[i], parameters[i].ParameterType.GetElementType()!);

        return FromCom(value, method.ReturnType);
    }

    /// <summary>Converts a late-bound result to what the method declared. Interface results are wrapped late-bound too, so calls on them never go through the vtable.</summary>
    private static object? FromCom(object? value, Type type)
    {
        if (type == typeof(void))
            return null;
        if (value is null || value is DBNull)
            // A declared value type comes back as its default (0/false) rather than null.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInterface)
            return value is LateBound ? value : Wrap(type, value);
        // A COM enum answers late-bound as its numeric value.
        if (type.IsEnum)
            return Enum.ToObject(type, Convert.ToInt64(value));
        if (type.IsInstanceOfType(value))
            return value;
        // A SAFEARRAY comes back as System.Array; convert it element by element to the declared array type.
        if (type.IsArray && value is Array a)
        {
            var element = type.GetElementType()!;
            // The result is one-dimensional, with its index starting at zero, whatever bounds the
            // COM array had.
            var converted = Array.CreateInstance(element, a.Length);
            int i = 0;
            foreach (var item in a)
                converted.SetValue(FromCom(item, element), i++);
            return converted;
        }
        // Numbers and strings are converted to the declared primitive type.
        if (value is IConvertible && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal)))
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        // Anything left is handed back as is, and the caller's cast may still fail.
        return value;
    }
}
