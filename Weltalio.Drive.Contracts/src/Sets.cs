/*
 * Records for a paged list of one job's set summaries, and a set's chain with completeness.
 */
using System.Collections.Generic;

namespace Weltalio.Drive.Contracts;

public sealed record SetPage(long JobId, IReadOnlyList<SetSummary> Items, long? NextCursor);

public sealed record ChainResponse(long SetId, bool Complete, string? Problem, IReadOnlyList<SetInfo> Sets);
