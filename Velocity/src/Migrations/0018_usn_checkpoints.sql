-- Where each file job last read a volume's NTFS change journal (UsnCheckpointStore): the journal's id and the
-- USN to read on from. One row per job and volume ("\\?\Volume{...}\").
CREATE TABLE IF NOT EXISTS usn_checkpoints (
    job_id      INTEGER NOT NULL,
    volume      TEXT    NOT NULL,
    journal_id  INTEGER NOT NULL,
    next_usn    INTEGER NOT NULL,
    updated_at  TEXT    NOT NULL DEFAULT (datetime('now')),
    PRIMARY KEY (job_id, volume)
);
