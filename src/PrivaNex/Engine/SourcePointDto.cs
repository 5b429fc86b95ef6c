namespace PrivaNex.Engine;

// Source position for browser editor ranges: offset, line and column.
internal sealed record SourcePointDto(int Offset, int Line, int Column);
