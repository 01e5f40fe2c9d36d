CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS events (
  id TEXT PRIMARY KEY, event_key TEXT NOT NULL UNIQUE, machine TEXT NOT NULL DEFAULT '', account TEXT NOT NULL DEFAULT '',
  session_id TEXT NOT NULL DEFAULT '', turn_id TEXT NOT NULL DEFAULT '', tool_id TEXT NOT NULL DEFAULT '', tool_name TEXT NOT NULL DEFAULT '',
  project TEXT NOT NULL DEFAULT '', kind TEXT NOT NULL, title TEXT NOT NULL DEFAULT '', message TEXT NOT NULL DEFAULT '',
  source TEXT NOT NULL DEFAULT 'codex', status TEXT NOT NULL DEFAULT 'active', occurred_at REAL NOT NULL, created_at REAL NOT NULL,
  updated_at REAL NOT NULL, next_at REAL, snoozed_until REAL, last_reminded_at REAL, reminder_count INTEGER NOT NULL DEFAULT 0,
  acknowledged_at REAL, resolved_reason TEXT);
CREATE TABLE IF NOT EXISTS sessions (session_key TEXT PRIMARY KEY, resumed_at REAL NOT NULL);
CREATE TABLE IF NOT EXISTS tool_completions (completion_key TEXT PRIMARY KEY, session_key TEXT NOT NULL, turn_id TEXT NOT NULL,
  tool_id TEXT NOT NULL, tool_name TEXT NOT NULL, completed_at REAL NOT NULL);
CREATE TABLE IF NOT EXISTS delivery_log (id INTEGER PRIMARY KEY AUTOINCREMENT, event_id TEXT NOT NULL, delivered_at REAL NOT NULL, channel TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS hook_receipts (id TEXT PRIMARY KEY, observed_at REAL NOT NULL, hook_event TEXT NOT NULL, session_id TEXT NOT NULL,
  turn_id TEXT NOT NULL, tool_name TEXT NOT NULL, tool_id TEXT NOT NULL, normalized_kind TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS source_observations (thread_id TEXT PRIMARY KEY, turn_id TEXT NOT NULL, status TEXT NOT NULL, question_id TEXT, observed_at REAL NOT NULL);
CREATE TABLE IF NOT EXISTS desktop_messages (id TEXT PRIMARY KEY, thread_id TEXT NOT NULL, text TEXT NOT NULL, text_hash TEXT NOT NULL,
  baseline_ordinal REAL NOT NULL DEFAULT 0, status TEXT NOT NULL, queued_message_id TEXT, turn_id TEXT, item_id TEXT, user_ordinal REAL,
  received_at REAL, answered_at REAL, reply_preview TEXT, note TEXT, created_at REAL NOT NULL, updated_at REAL NOT NULL);
CREATE TABLE IF NOT EXISTS native_reminder_scopes (scope_key TEXT PRIMARY KEY, thread_id TEXT NOT NULL, registered_at REAL NOT NULL,
  last_seen_at REAL NOT NULL, last_native_at REAL NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS native_reminder_turns (scope_key TEXT NOT NULL, turn_id TEXT NOT NULL, status TEXT NOT NULL, started_at REAL NOT NULL DEFAULT 0,
  ended_at REAL NOT NULL DEFAULT 0, PRIMARY KEY (scope_key, turn_id));
CREATE TABLE IF NOT EXISTS native_reminder_events (scope_key TEXT NOT NULL, identity TEXT NOT NULL, event_id TEXT NOT NULL, PRIMARY KEY (scope_key, identity));
CREATE TABLE IF NOT EXISTS native_reminder_requests (scope_key TEXT NOT NULL, request_key TEXT NOT NULL, turn_id TEXT NOT NULL, item_id TEXT NOT NULL,
  kind TEXT NOT NULL, event_id TEXT, created_at REAL NOT NULL, deadline REAL, resolved_at REAL, PRIMARY KEY (scope_key, request_key));
