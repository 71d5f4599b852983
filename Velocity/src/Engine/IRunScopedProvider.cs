using System.Threading;

namespace Velocity.Engine;

/// <summary>
/// A storage provider whose activity spans exactly one run. The capability lives on the
/// abstraction, not on concrete types, so a decorated or proxying provider keeps it.
/// </summary>
public interface IRunScopedProvider
{
    /// <summary>Whether a committed base exists under <paramref name="localSetId"/>.</summary>
    bool HasBase(long localSetId);

    /// <summary>
    /// Opens the single run this provider's activity spans. CompleteRun or AbortRun closes it.
    /// </summary>
    void BeginRun(RunScope scope, CancellationToken ct);
    void CompleteRun(CancellationToken ct);
    /// <summary>
    /// Takes no token, so aborting cannot itself be cancelled.
    /// </summary>
    void AbortRun(string reason);
}
