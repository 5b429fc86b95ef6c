/*
 * The built-in units: the SI base units and the usual derived and prefixed ones. A quantity's
 * value is kept in coherent SI units; a unit's Factor converts its own magnitude to that.
 */
namespace SS.Compiler;

public static class Units
{
    private static readonly Dimension Length = new(1, 0, 0, 0, 0, 0, 0), Mass = new(0, 1, 0, 0, 0, 0, 0), Time = new(0, 0, 1, 0, 0, 0, 0);
    private static readonly Dimension Current = new(0, 0, 0, 1, 0, 0, 0), Temperature = new(0, 0, 0, 0, 1, 0, 0);
    private static readonly Dimension Amount = new(0, 0, 0, 0, 0, 1, 0), Luminosity = new(0, 0, 0, 0, 0, 0, 1);
    private static readonly Dimension Force = Mass * Length / Time.Power(2), Energy = Force * Length, Power = Energy / Time;

    private static readonly Dictionary<string, UnitSymbol> All = new UnitSymbol[]
    {
        new("m", Length, 1), new("kg", Mass, 1), new("s", Time, 1), new("A", Current, 1), new("K", Temperature, 1),
        new("mol", Amount, 1), new("cd", Luminosity, 1),
        new("g", Mass, 1e-3), new("mm", Length, 1e-3), new("cm", Length, 1e-2), new("km", Length, 1e3),
        new("ms", Time, 1e-3), new("min", Time, 60), new("h", Time, 3600),
        new("N", Force, 1), new("J", Energy, 1), new("W", Power, 1), new("Pa", Force / Length.Power(2), 1),
        new("Hz", Dimension.None / Time, 1), new("V", Power / Current, 1),
    }.ToDictionary(unit => unit.Symbol, StringComparer.Ordinal);

    public static IEnumerable<UnitSymbol> BuiltIn => All.Values;

    /// <summary>
    /// Looks up a built-in unit symbol (case-sensitive: "m" is metre, "M" is nothing).
    /// </summary>
    public static bool TryGet(string symbol, out UnitSymbol unit) => All.TryGetValue(symbol, out unit!);
}
