/*
 * What the observer sees before each statement: every frame's variables as ExecutionValueSnapshots.
 * Snapshots are built only when an observer is given. Each frame's variables (symbol and value) are
 * copied when the statement is reached, which is cheap, so a snapshot read later still lists that
 * moment's variables; their ExecutionValueSnapshots and a value's children are converted lazily on
 * first access, so an array or object changed after its statement shows its contents at that access.
 * Display texts are capped at 20 elements per level, children at 1000.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using SS.Compiler;

namespace SS.Execution;

public sealed partial class Interpreter
{
    private void Notify(BoundStatement statement)
    {
        var snapshots = new ExecutionFrameSnapshot[frames.Count];
        for (var index = 0; index < frames.Count; index++)
        {
            var variables = frames[index].Variables.ToArray();
            snapshots[index] = new ExecutionFrameSnapshot(new LazySnapshots(() =>
            {
                var result = new Dictionary<string, ExecutionValueSnapshot>(StringComparer.Ordinal);
                foreach (var (variable, value) in variables)
                    if (!variable.Name.StartsWith('<')) result[variable.Name] = Snapshots.Of(value);
                return result;
            }));
        }
        observer!.BeforeStatement(new ExecutionSnapshot(statement.SourceName, statement.Span, Current.Name, snapshots));
    }
}

internal static class Snapshots
{
    private const int DisplayLimit = 20;
    private const int ChildLimit = 1000;

    public static ExecutionValueSnapshot Of(object? value) => new(Values.TypeText(value), Display(value), Children(value));

    /// <summary>
    /// The display text, except that a real is its bare coherent SI number.
    /// </summary>
    private static string Display(object? value) => value is Quantity quantity
        ? quantity.Value.ToString(CultureInfo.InvariantCulture)
        : Values.Display(value, DisplayLimit);

    private static IReadOnlyDictionary<string, ExecutionValueSnapshot>? Children(object? value) => value switch
    {
        TupleValue tuple => new LazySnapshots(() => Enumerable.Range(0, tuple.Items.Length).ToDictionary(index => "Item" + (index + 1), index => Of(tuple.Items[index]), StringComparer.Ordinal)),
        SeqValue sequence => new LazySnapshots(() =>
        {
            var count = Math.Min(sequence.Items.Count, ChildLimit);
            var width = Math.Max(1, (count - 1).ToString(CultureInfo.InvariantCulture).Length);
            var result = new Dictionary<string, ExecutionValueSnapshot>(count, StringComparer.Ordinal);
            for (var index = 0; index < count; index++) result[index.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0')] = Of(sequence.Items[index]);
            return result;
        }),
        ObjectValue item => new LazySnapshots(() => item.Fields.ToDictionary(pair => pair.Key, pair => Of(pair.Value), StringComparer.Ordinal)),
        _ => null,
    };
}

/// <summary>
/// A read-only dictionary of snapshots built on first access.
/// </summary>
internal sealed class LazySnapshots(Func<Dictionary<string, ExecutionValueSnapshot>> build) : IReadOnlyDictionary<string, ExecutionValueSnapshot>
{
    private Dictionary<string, ExecutionValueSnapshot>? items;
    private Dictionary<string, ExecutionValueSnapshot> Items => items ??= build();

    public ExecutionValueSnapshot this[string key] => Items[key];
    public IEnumerable<string> Keys => Items.Keys;
    public IEnumerable<ExecutionValueSnapshot> Values => Items.Values;
    public int Count => Items.Count;
    public bool ContainsKey(string key) => Items.ContainsKey(key);
    public bool TryGetValue(string key, [MaybeNullWhen(false)] out ExecutionValueSnapshot value) => Items.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<string, ExecutionValueSnapshot>> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
