using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Velocity.Services
{
    /// <summary>
    /// What a run is carrying — the databases it was dispatched with — written at dispatch
    /// from the task list actually sent, so a later change to the job or set does not alter
    /// a run that is already under way.
    /// </summary>
    public sealed class CargoManifest
    {
        /// <summary>-1 = a chain or date-based SET run.</summary>
        public long JobId { get; set; }
        public string Direction { get; set; } = "backup";

        /// <summary>FIRST N only — manifest size is bounded (150 by default); the full count rides beside.</summary>
        public List<string> Items { get; set; } = new List<string>();
        /// <summary>
        /// The full database count, which may exceed Items.Count.
        /// </summary>
        public int Total { get; set; }
        public int Capacity { get; set; } = 150;

        /// <summary>When the manifest was last written (UTC).</summary>
        public string UpdatedUtc { get; set; } = "";

        /// <summary>True while the run is in progress.</summary>
        public bool Active { get; set; } = true;
    }

    /// <summary>
    /// The cargo manifests — STATUS_DIR\cargo_{jobId}.json. Written tmp-then-move and
    /// NEVER throwing into the caller.
    /// </summary>
    public static class CargoManifestStore
    {
        /// <summary>
        /// Set runs use JobId -1, so they all share cargo_-1.json and the last write replaces it.
        /// </summary>
        private static string PathFor(long jobId) =>
            System.IO.Path.Combine(VelocityPaths.StatusDir, $"cargo_{jobId}.json");

        private static readonly JsonSerializerOptions _opts = new JsonSerializerOptions { WriteIndented = false };

        public static void Write(CargoManifest m)
        {
            try
            {
                Directory.CreateDirectory(VelocityPaths.StatusDir);
                string p = PathFor(m.JobId);
                // Written to a .tmp beside the target and moved over it, so a reader sees either
                // the old file or the whole new one.
                string tmp = p + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(m, _opts));
                File.Move(tmp, p, overwrite: true);
            }
            catch { /* the manifest is advisory — never take the run down for it */ }
        }

        public static CargoManifest Read(long jobId)
        {
            try
            {
                string p = PathFor(jobId);
                if (!File.Exists(p)) return null;
                // A missing, unreadable or malformed file returns null; nothing here throws.
                return JsonSerializer.Deserialize<CargoManifest>(File.ReadAllText(p));
            }
            catch { return null; }
        }
    }
}
