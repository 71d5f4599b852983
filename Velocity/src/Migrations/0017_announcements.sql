-- Announcements delivered with the licence responses, shown as the banner in the window.
CREATE TABLE IF NOT EXISTS announcements (
    announcement_id TEXT PRIMARY KEY,
    headline        TEXT,
    body            TEXT,
    image_url       TEXT,
    content_hash    TEXT,
    local_path      TEXT,
    link_url        TEXT,
    priority        INTEGER NOT NULL DEFAULT 0,
    starts_at       TEXT,
    ends_at         TEXT,
    min_version     TEXT,
    dismissed_at    TEXT,
    fetched_at      TEXT NOT NULL DEFAULT (datetime('now'))
);
