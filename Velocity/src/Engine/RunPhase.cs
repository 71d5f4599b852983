namespace Velocity.Engine;

/// <summary>
/// The run phase carried in engine progress events, so the execution wait can distinguish
/// enumeration from compression and the tail work that follows.
/// </summary>

    public enum RunPhase
    {
        /// <summary>
        /// Enumerating comes before Compressing, and Finalizing covers the writes after the
        /// archive.
        /// </summary>
        Enumerating,
        Compressing,

        /// <summary>
        /// Writing a finished artifact's manifest/summary/meta after the archive itself.
        /// </summary>
        Finalizing,
        /// <summary>
        /// Done and Failed are the outcome values after the working phases.
        /// </summary>
        Done,
        Failed
    }
