using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace Velocity.Services
{
    public sealed class LatestArchive
    {
        public long SetId { get; init; }
        /// <summary>
        /// Empty rather than null when not set, so callers need no null check.
        /// </summary>
        public string Path { get; init; } = "";
        public string PointInTime { get; init; } = "";
    }

    public sealed class LatestExecution
    {
        public long Id { get; init; }
        public string Status { get; init; } = "";
        public string? LastStage { get; init; }
        public string? StepTitle { get; init; }
        /// <summary>
        /// Defaults to "backup" when no direction is given at initialization.
        /// </summary>
        public string Direction { get; init; } = "backup";
    }
}
