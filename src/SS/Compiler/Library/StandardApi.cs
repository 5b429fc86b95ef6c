/*
 * The shapes of the standard library's entries and the operations the built-ins bind to. Each
 * operation enum's member names, lower-camel-cased, are the SS function names users write.
 */
namespace SS.Compiler;

public enum StandardApiKind { Function, Constant, Module }

public sealed record StandardParameter(string Name, string Type, string Description);

/// <summary>
/// One built-in: Operation is the enum member the binder binds a call to (MathOperation,
/// CollectionOperation, ...); it is null for print, jacobian and nonlinearSolve, which have nodes
/// of their own, and for constants.
/// </summary>
public sealed record StandardApi(string Name, StandardApiKind Kind, string Signature, string Description, IReadOnlyList<StandardParameter> Parameters, string Domain, string Example)
{
    public Enum? Operation { get; init; }
}

/// <summary>
/// A named constant such as Math.PI.
/// </summary>
public sealed record StandardConstant(string Namespace, string Name, double Value, string Description, string Example);

public enum MathOperation { SquareRoot, Abs, Exp, Log, Log10, Sin, Cos, Tan, Asin, Acos, Atan, Floor, Ceil, Round }

public enum CollectionOperation { Len, Push, Pop, Contains, Remove, Sum, Min, Max, Sort, Reverse }

public enum QuantityOperation { Magnitude, InUnit }

public enum IoOperation { ReadLine, ReadText, WriteText, OpenFile, WriteLine }

public enum DataOperation { ReadCsv, WriteCsv }

public enum HeterogeneousOperation { VectorSum, VectorDot, DenseMatrixVector, DenseMatrixMultiply }

public enum GpuQueryOperation { GpuDeviceCount, GpuAvailable }
