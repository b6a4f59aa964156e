// Stand-in for the game (Valheim): holds only what this project uses.
// A registered RPC handler. The first handler argument is always the sender's peer id; the others are the
// payload, which must match the handler's parameter types (the game's network package would not read
// mismatched values either).
using System;
using System.Reflection;

public abstract class RoutedMethodBase
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    protected RoutedMethodBase(Delegate action, params Type[] types)
    {
        m_action = action ?? throw new ArgumentNullException(nameof(action));
        m_types = types;
    }

    /// <summary>
    /// The payload arrives as ready objects, and a wrong count or type throws ArgumentException.
    /// The game's RoutedMethod reads the values from a ZPackage instead.
    /// </summary>
    public void Invoke(long sender, object[] parameters)
    {
        parameters = parameters ?? Array.Empty<object>();
        if (parameters.Length != m_types.Length)
            throw new ArgumentException(
                $"RPC expects {m_types.Length} payload value(s) but got {parameters.Length}.");
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            object value = parameters[i];
            Type type = m_types[i];
            if (value == null ? type.IsValueType : !type.IsInstanceOfType(value))
                throw new ArgumentException(
                    $"RPC payload value {i} is {value?.GetType().Name ?? "null"}, the handler reads {type.Name}.");
            args[i + 1] = value;
        }

        try
        {
            m_action.DynamicInvoke(args);
        }
        catch (TargetInvocationException exception) when (exception.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
        }
    }
}

public class RoutedMethod<T> : RoutedMethodBase
{
    public RoutedMethod(Action<long, T> action) : base(action, typeof(T))
    {
    }
}

public class RoutedMethod<T, U> : RoutedMethodBase
{
    public RoutedMethod(Action<long, T, U> action) : base(action, typeof(T), typeof(U))
    {
    }
}

public class RoutedMethod<T, U, V> : RoutedMethodBase
{
    public RoutedMethod(Action<long, T, U, V> action) : base(action, typeof(T), typeof(U), typeof(V))
    {
    }
}

public class RoutedMethod<T, U, V, B> : RoutedMethodBase
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3);

    public RoutedMethod(Method action) : base(action, typeof(T), typeof(U), typeof(V), typeof(B))
    {
    }
}

public class RoutedMethod<T, U, V, B, K, M> : RoutedMethodBase
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3, K p4, M p5);

    public RoutedMethod(Method action)
        : base(action, typeof(T), typeof(U), typeof(V), typeof(B), typeof(K), typeof(M))
    {
    }
}
