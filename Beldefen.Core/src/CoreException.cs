namespace Beldefen.Core;

/// <summary>A failure reported by the native core.</summary>
public sealed class CoreException : Exception
{
    /// <summary>
    /// Failure defaults to Failed, as Check does for unknown status codes.
    /// </summary>
    public CoreException(string message, CoreFailure failure = CoreFailure.Failed) : base(message)
    {
        Failure = failure;
    }

    public CoreFailure Failure { get; }
}
