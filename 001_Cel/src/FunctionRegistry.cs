namespace Cel;

using System.Linq;

/// A registered function and its type.
///
/// `Least` is how many arguments must be present; arguments past it are
/// optional. `Variadic` is for functions that take any count, modelled as that
/// one argument type repeated.
public sealed class CelBinding
{
    /// <summary>
    /// `least` counts the leading required entries of `args`.
    /// </summary>
    public CelBinding(CelFunction call, CelType result, IReadOnlyList<CelType> args, int least, bool variadic = false)
    {
        Call = call;
        Result = result;
        Args = args;
        Least = least;
        Variadic = variadic;
    }

    public CelFunction Call { get; }
    public CelType Result { get; }
    public IReadOnlyList<CelType> Args { get; }
    public int Least { get; }
    public bool Variadic { get; }

    /// <summary>
    /// Required arguments print plain, optional ones in brackets, and a variadic function gets a
    /// trailing ellipsis.
    /// </summary>
    public string Signature(string name) =>
        name + "(" + string.Join(", ", Args.Select((a, i) => i < Least ? CelTypes.Name(a) : "[" + CelTypes.Name(a) + "]")) +
        (Variadic ? ", …" : "") + ") -> " + CelTypes.Name(Result);
}

/// The host's functions. Expressions are authored by users, so a function that
/// was never registered is inert — there is no way to reach .NET reflection.
public sealed class FunctionRegistry
{
    /// <summary>
    /// Every Add writes through the indexer, so registering a name again replaces the earlier
    /// binding.
    /// </summary>
    private readonly Dictionary<string, CelBinding> _functions;

    public FunctionRegistry()
    {
        // Ordinal comparison makes names case-sensitive: "Upper" and "upper" are different
        // functions.
        _functions = new Dictionary<string, CelBinding>(StringComparer.Ordinal);
    }

    public IEnumerable<string> Names => _functions.Keys;

    /// A zero-argument function. The result type is declared rather than
    /// computed because the host already knows what its own function returns.
    public void Add(string name, CelType result, CelFunction call) =>
        _functions[name] = new CelBinding(call, result, Array.Empty<CelType>(), 0);

    /// A one-argument function. `optional` makes the argument optional.
    public void Add(string name, CelType result, CelType arg, CelFunction call, bool optional = false) =>
        _functions[name] = new CelBinding(call, result, new[] { arg }, optional ? 0 : 1);

    /// A two-argument function. `optional` makes the second argument optional.
    public void Add(string name, CelType result, CelType a, CelType b, CelFunction call, bool optional = false) =>
        _functions[name] = new CelBinding(call, result, new[] { a, b }, optional ? 1 : 2);

    /// A three-argument function, of which `least` are required.
    public void Add(string name, CelType result, CelType a, CelType b, CelType c, CelFunction call, int least = 3) =>
        _functions[name] = new CelBinding(call, result, new[] { a, b, c }, least);

    /// A function that takes any number of arguments, all of one type.
    public void AddMany(string name, CelType result, CelType arg, CelFunction call) =>
        _functions[name] = new CelBinding(call, result, new[] { arg }, 1, variadic: true);

    /// <summary>
    /// On false, `binding` is null.
    /// </summary>
    public bool TryGet(string name, out CelBinding? binding)
    {
        if (_functions.TryGetValue(name, out var found))
        {
            binding = found;
            return true;
        }

        binding = null;
        return false;
    }

    /// <summary>
    /// An unregistered name prints as "name(?)" instead of throwing.
    /// </summary>
    public string Signature(string name) =>
        _functions.TryGetValue(name, out var binding) ? binding.Signature(name) : name + "(?)";
}
