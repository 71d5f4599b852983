-- Velocity workspace database: the base schema a new workspace is created with.
-- Later changes are the numbered scripts in Migrations/, applied by MigrationRunner.
-- Times are UTC text as datetime('now') writes them.

PRAGMA journal_mode=WAL;

CREATE TABLE settings (
    key   TEXT PRIMARY KEY,
    value TEXT
);

CREATE TABLE endpoints (
    id          INTEGER PRIMARY KEY,
    name        TEXT NOT NULL,
    kind        TEXT NOT NULL,
    provider_id TEXT NOT NULL,
    grp         TEXT,
    config_json TEXT NOT NULL DEFAULT '{}',
    enabled     INTEGER NOT NULL DEFAULT 1,
    created_at  TEXT NOT NULL DEFAULT (datetime('now')),
    updated_at  TEXT NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE job_categories (
    id   INTEGER PRIMARY KEY,
    name TEXT NOT NULL
);

CREATE TABLE jobs (
    id                 INTEGER PRIMARY KEY,
    name               TEXT NOT NULL,
    direction          TEXT NOT NULL DEFAULT 'backup',
    data_kind          TEXT NOT NULL,
    backup_mode        TEXT NOT NULL DEFAULT 'full',
    enabled            INTEGER NOT NULL DEFAULT 1,
    source_endpoint_id INTEGER REFERENCES endpoints(id),
    compression_level  INTEGER NOT NULL DEFAULT 5,
    chunk_size_mb      INTEGER NOT NULL DEFAULT 0,
    cpu_throttle       TEXT NOT NULL DEFAULT 'normal',
    upload_bw_mb       INTEGER NOT NULL DEFAULT 0,
    retention_days     INTEGER,
    retention_versions INTEGER,
    encrypt_names      INTEGER NOT NULL DEFAULT 0,
    verify_after       INTEGER NOT NULL DEFAULT 0,
    zip_secret_blob    BLOB,
    alert_email        TEXT,
    retry_policy_json  TEXT,
    run_after_job_id   INTEGER,
    category_id        INTEGER REFERENCES job_categories(id) ON DELETE SET NULL,
    created_at         TEXT NOT NULL DEFAULT (datetime('now')),
    updated_at         TEXT NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE job_endpoints (
    job_id      INTEGER NOT NULL REFERENCES jobs(id) ON DELETE CASCADE,
    endpoint_id INTEGER NOT NULL REFERENCES endpoints(id),
    role        TEXT NOT NULL,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (job_id, endpoint_id, role)
);
CREATE INDEX ix_job_endpoints_endpoint ON job_endpoints(endpoint_id);

CREATE TABLE schedules (
    id            INTEGER PRIMARY KEY,
    job_id        INTEGER NOT NULL REFERENCES jobs(id) ON DELETE CASCADE,
    frequency     TEXT NOT NULL,
    weekdays_mask INTEGER NOT NULL DEFAULT 0,
    monthdays_csv TEXT,
    nth_ordinal   TEXT,
    nth_weekday   INTEGER,
    email         TEXT,
    enabled       INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX ix_schedules_job ON schedules(job_id);

CREATE TABLE schedule_times (
    id          INTEGER PRIMARY KEY,
    schedule_id INTEGER NOT NULL REFERENCES schedules(id) ON DELETE CASCADE,
    run_time    TEXT NOT NULL
);
CREATE INDEX ix_schedule_times_schedule ON schedule_times(schedule_id);

CREATE TABLE spool (
    id               INTEGER PRIMARY KEY,
    job_id           INTEGER NOT NULL REFERENCES jobs(id) ON DELETE CASCADE,
    state            TEXT NOT NULL DEFAULT 'queued',
    priority         TEXT NOT NULL DEFAULT 'normal',
    trigger          TEXT,
    attempt          INTEGER NOT NULL DEFAULT 0,
    max_attempts     INTEGER NOT NULL DEFAULT 3,
    cancel_requested INTEGER NOT NULL DEFAULT 0,
    run_after        TEXT,
    last_error       TEXT,
    enqueued_at      TEXT NOT NULL DEFAULT (datetime('now'))
);
CREATE INDEX ix_spool_state ON spool(state);
CREATE INDEX ix_spool_job ON spool(job_id);

-- spool_id has no foreign key: finished spool rows are pruned after three days.
CREATE TABLE executions (
    id                INTEGER PRIMARY KEY,
    job_id            INTEGER REFERENCES jobs(id) ON DELETE CASCADE,
    spool_id          INTEGER,
    direction         TEXT NOT NULL,
    status            TEXT NOT NULL,
    started_at        TEXT,
    finished_at       TEXT,
    duration_ms       INTEGER,
    bytes_total       INTEGER,
    bytes_done        INTEGER,
    throughput_mbps   REAL,
    message           TEXT,
    last_stage        TEXT,
    step_title        TEXT,
    last_progress_pct INTEGER,
    attempt           INTEGER,
    max_attempts      INTEGER,
    final_failure     INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_executions_job ON executions(job_id, started_at);
CREATE INDEX ix_executions_spool ON executions(spool_id);

CREATE TABLE backup_sets (
    id            INTEGER PRIMARY KEY,
    job_id        INTEGER REFERENCES jobs(id) ON DELETE CASCADE,
    execution_id  INTEGER REFERENCES executions(id) ON DELETE SET NULL,
    type          TEXT,
    parent_set_id INTEGER REFERENCES backup_sets(id) ON DELETE SET NULL,
    chain_id      TEXT,
    size_bytes    INTEGER,
    status        TEXT NOT NULL DEFAULT 'complete',
    manifest_json TEXT,
    created_at    TEXT NOT NULL DEFAULT (datetime('now'))
);
CREATE INDEX ix_backup_sets_job ON backup_sets(job_id, type, created_at);
CREATE INDEX ix_backup_sets_execution ON backup_sets(execution_id);

CREATE TABLE archives (
    id            INTEGER PRIMARY KEY,
    backup_set_id INTEGER NOT NULL REFERENCES backup_sets(id) ON DELETE CASCADE,
    endpoint_id   INTEGER REFERENCES endpoints(id) ON DELETE SET NULL,
    file_name     TEXT NOT NULL,
    size_bytes    INTEGER,
    checksum      TEXT,
    db_name       TEXT,
    created_at    TEXT NOT NULL DEFAULT (datetime('now'))
);
CREATE INDEX ix_archives_set ON archives(backup_set_id);
CREATE INDEX ix_archives_file ON archives(file_name);

CREATE TABLE archive_chunks (
    archive_id  INTEGER NOT NULL REFERENCES archives(id) ON DELETE CASCADE,
    seq         INTEGER NOT NULL,
    size_bytes  INTEGER,
    checksum    TEXT,
    uploaded    INTEGER NOT NULL DEFAULT 0,
    remote_path TEXT,
    PRIMARY KEY (archive_id, seq)
);
CREATE INDEX ix_archive_chunks_remote ON archive_chunks(remote_path);

CREATE TABLE restore_history (
    id                 INTEGER PRIMARY KEY,
    job_id             INTEGER REFERENCES jobs(id) ON DELETE SET NULL,
    execution_id       INTEGER REFERENCES executions(id) ON DELETE SET NULL,
    source_set_id      INTEGER REFERENCES backup_sets(id) ON DELETE CASCADE,
    point_in_time      TEXT,
    status             TEXT NOT NULL,
    started_at         TEXT NOT NULL DEFAULT (datetime('now')),
    finished_at        TEXT,
    message            TEXT,
    target_endpoint_id INTEGER REFERENCES endpoints(id) ON DELETE SET NULL
);
CREATE INDEX ix_restore_history_execution ON restore_history(execution_id);
CREATE INDEX ix_restore_history_set ON restore_history(source_set_id);

CREATE TABLE run_milestones (
    id           INTEGER PRIMARY KEY,
    execution_id INTEGER NOT NULL REFERENCES executions(id) ON DELETE CASCADE,
    stage        TEXT,
    title        TEXT,
    progress_pct INTEGER,
    message      TEXT,
    ts           TEXT NOT NULL DEFAULT (datetime('now'))
);
CREATE INDEX ix_run_milestones_execution ON run_milestones(execution_id);

CREATE TABLE run_log (
    id           INTEGER PRIMARY KEY,
    execution_id INTEGER REFERENCES executions(id) ON DELETE CASCADE,
    job_id       INTEGER REFERENCES jobs(id) ON DELETE CASCADE,
    ts           TEXT NOT NULL DEFAULT (datetime('now')),
    level        TEXT NOT NULL DEFAULT 'info',
    category     TEXT,
    message      TEXT NOT NULL DEFAULT ''
);
CREATE INDEX ix_run_log_execution ON run_log(execution_id);
CREATE INDEX ix_run_log_job ON run_log(job_id);

-- No foreign keys: a retry finds its databases by spool id, and the ledger outlives pruned spool rows.
CREATE TABLE run_databases (
    id           INTEGER PRIMARY KEY,
    spool_id     INTEGER NOT NULL,
    job_id       INTEGER NOT NULL,
    execution_id INTEGER,
    db_name      TEXT NOT NULL,
    status       TEXT NOT NULL DEFAULT 'pending',
    attempt      INTEGER NOT NULL DEFAULT 0,
    archive_name TEXT,
    size_bytes   INTEGER NOT NULL DEFAULT 0,
    message      TEXT,
    started_at   TEXT,
    finished_at  TEXT,
    created_at   TEXT NOT NULL DEFAULT (datetime('now')),
    UNIQUE (spool_id, db_name)
);
CREATE INDEX ix_run_databases_job ON run_databases(job_id);
CREATE INDEX ix_run_databases_execution ON run_databases(execution_id);

CREATE TABLE run_stage (
    id           INTEGER PRIMARY KEY,
    execution_id INTEGER,
    job_id       INTEGER,
    stage        TEXT,
    title        TEXT,
    started_utc  TEXT,
    ended_utc    TEXT,
    duration_ms  INTEGER,
    bytes        INTEGER,
    mbps         REAL
);
CREATE INDEX ix_run_stage_execution ON run_stage(execution_id);

CREATE TABLE run_perf (
    id             INTEGER PRIMARY KEY,
    execution_id   INTEGER,
    job_id         INTEGER,
    stage          TEXT,
    title          TEXT,
    ts_utc         TEXT,
    sys_cpu_pct    REAL,
    sys_ram_pct    REAL,
    proc_cpu_pct   REAL,
    proc_ram_mb    REAL,
    parallel_jobs  TEXT,
    parallel_count INTEGER
);
CREATE INDEX ix_run_perf_execution ON run_perf(execution_id);

CREATE TABLE audit_log (
    id          INTEGER PRIMARY KEY,
    ts          TEXT NOT NULL DEFAULT (datetime('now')),
    category    TEXT,
    actor       TEXT,
    action      TEXT NOT NULL,
    target      TEXT,
    level       TEXT,
    detail_json TEXT
);
CREATE INDEX ix_audit_log_ts ON audit_log(ts);

-- No foreign keys: compliance records are kept after their job is deleted.
CREATE TABLE compliance_log (
    id            INTEGER PRIMARY KEY,
    ts            TEXT NOT NULL DEFAULT (datetime('now')),
    execution_id  INTEGER,
    job_id        INTEGER,
    job_name      TEXT,
    direction     TEXT,
    backup_type   TEXT,
    status        TEXT,
    source_name   TEXT,
    source_detail TEXT,
    dest_name     TEXT,
    dest_detail   TEXT,
    file_count    INTEGER,
    bytes         INTEGER,
    message       TEXT,
    host_name     TEXT,
    os_user       TEXT,
    local_ip      TEXT,
    public_ip     TEXT,
    site_label    TEXT,
    site_lat      REAL,
    site_lon      REAL,
    geo_city      TEXT,
    geo_source    TEXT,
    started_at    TEXT,
    finished_at   TEXT,
    duration_ms   INTEGER,
    item_count    INTEGER,
    trigger_kind  TEXT,
    attempt       INTEGER,
    data_kind     TEXT
);
CREATE INDEX ix_compliance_log_ts ON compliance_log(ts);
CREATE INDEX ix_compliance_log_execution ON compliance_log(execution_id);

CREATE TABLE notifications (
    id      INTEGER PRIMARY KEY,
    ts      TEXT NOT NULL DEFAULT (datetime('now')),
    level   TEXT,
    title   TEXT,
    message TEXT,
    is_read INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE endpoint_health (
    endpoint_id INTEGER PRIMARY KEY REFERENCES endpoints(id) ON DELETE CASCADE,
    status      TEXT,
    checked_at  TEXT
);

CREATE TABLE license (
    id           INTEGER PRIMARY KEY,
    license_key  TEXT,
    status       TEXT,
    activated_at TEXT,
    expires_at   TEXT
);

CREATE TABLE install_identity (
    id             INTEGER PRIMARY KEY,
    install_id     TEXT,
    v2_hash        TEXT,
    last_healed_at TEXT
);

-- One global retry policy, row id 1; NULL policy_json means the built-in defaults.
CREATE TABLE retry_policy_global (
    id          INTEGER PRIMARY KEY CHECK (id = 1),
    policy_json TEXT
);
INSERT INTO retry_policy_global (id, policy_json) VALUES (1, NULL);

CREATE TABLE schema_migrations (
    version    INTEGER PRIMARY KEY,
    name       TEXT NOT NULL,
    applied_at TEXT NOT NULL DEFAULT (datetime('now'))
);
