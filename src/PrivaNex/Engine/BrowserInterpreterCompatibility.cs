/*
 * Uses reflection to set the private disposed field, on the object held in Interpreter's private
 * openCl field, to true. Each lookup throws NotSupportedException when its field or value is
 * missing, so a changed interpreter layout fails loudly rather than being skipped.
 */
using System.Reflection;
using SS.Execution;

namespace PrivaNex.Engine;

// Narrow adaptation to the pinned SS execution engine's native-library owner.
internal static class BrowserInterpreterCompatibility
{
    public static void DisableNativeOpenClDisposal(Interpreter interpreter)
    {
        FieldInfo ownerField = typeof(Interpreter).GetField("openCl", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new NotSupportedException("The pinned SS interpreter no longer exposes the expected OpenCL owner layout.");
        object owner = ownerField.GetValue(interpreter)
            ?? throw new NotSupportedException("The pinned SS interpreter OpenCL owner is unavailable.");
        FieldInfo guard = owner.GetType().GetField("disposed", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new NotSupportedException("The pinned SS interpreter no longer exposes the expected OpenCL disposal guard.");
        // The field is set on this interpreter's owner object only, not on any other instance.
        guard.SetValue(owner, true);
    }
}
