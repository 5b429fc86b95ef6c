/*
 * Checks whether a text offset lies inside a symbol's visible span.
 */
namespace SS.LanguageServer;
internal sealed partial class LanguageServer
{
    #region Semantics
    private sealed partial record SymbolInfo
    {
        /// <summary>
        /// Both bounds are inclusive: an offset equal to VisibleFrom or VisibleTo counts as
        /// visible.
        /// </summary>
        internal bool IsVisibleAt(int offset) =>
            offset >= this.VisibleFrom && offset <= this.VisibleTo;
    }

    #endregion
}
