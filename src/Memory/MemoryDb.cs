/*
 * Opens one SQLite database file for the memory store, creates its folder and tables on first use,
 * and migrates older files forward in place. The constructor builds a non-pooled read-write-create
 * connection string and then runs InitSchema on a single connection. InitSchema runs the base
 * CREATE statements, seeds and refreshes the built-in doc_rules rows, and adds columns that older
 * files lack. It then rebuilds daily_digests when user_id is not part of its key, and inserts a
 * default admin user if users is empty. Callers get fresh open connections from CreateConnection
 * and share WriteLock to serialize their writes.
 */
using Microsoft.Data.Sqlite;

namespace ValneRo.Memory;

public sealed class MemoryDb
{
    /// <summary>
    /// Built once in the constructor and reused by every CreateConnection call, including the one
    /// InitSchema makes.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Has a single permit, so at most one holder at a time. MemoryDb never acquires it itself, so
    /// writes are serialized only among callers that wait on it.
    /// </summary>
    public SemaphoreSlim WriteLock { get; } = new(1, 1);

    public MemoryDb(string dbPath)
    {
        // GetDirectoryName gives an empty string for a bare name such as "memory.db", so no folder
        // is created and the relative path resolves against the working directory.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // With pooling off, disposing a connection closes its file handle instead of returning it
        // to a pool. DefaultTimeout is the per-command timeout in seconds.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 30,
            Pooling = false
        };
        _connectionString = builder.ToString();

        // Runs inside the constructor, so construction blocks until every migration has run. Any
        // error outside the guarded ALTER statements escapes from the constructor.
        InitSchema();
    }

    /// <summary>
    /// Returns a connection that is already open; the caller owns it and must dispose it.
    /// </summary>
    public SqliteConnection CreateConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // busy_timeout is a per-connection setting, so it is applied to each new connection. A
        // statement blocked by another connection's lock then retries for up to 30000 ms before
        // SQLite reports the database as busy.
        cmd.CommandText = "PRAGMA busy_timeout = 30000;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    private void InitSchema()
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        // WAL journal mode is stored in the database file, so it stays on for later connections.
        // Every CREATE uses IF NOT EXISTS, so an existing file keeps its old column sets; that is
        // why the ALTER steps below are needed. segments_fts and docs_fts have no foreign keys to
        // segments or docs, so the code that writes those tables must keep them in step.
        cmd.CommandText = @"
    PRAGMA journal_mode = WAL;
    PRAGMA synchronous = NORMAL;

    CREATE TABLE IF NOT EXISTS users (
        id TEXT PRIMARY KEY,
        name TEXT NOT NULL,
        avatar TEXT NOT NULL DEFAULT '👤',
        pin_hash TEXT,
        role TEXT NOT NULL DEFAULT 'member',
        created_at TEXT NOT NULL
    );

    CREATE TABLE IF NOT EXISTS recordings (
        id TEXT PRIMARY KEY,
        user_id TEXT DEFAULT 'user_default',
        filename TEXT NOT NULL,
        title TEXT NOT NULL,
        audio_path TEXT,
        duration_sec REAL DEFAULT 0,
        size_bytes INTEGER DEFAULT 0,
        status TEXT NOT NULL,
        stage TEXT,
        error TEXT,
        is_audio_deleted INTEGER DEFAULT 0,
        location TEXT,
        record_mode TEXT DEFAULT 'ambient',
        meeting_topic TEXT,
        full_text TEXT,
        raw_text TEXT,
        refine_status TEXT DEFAULT 'none',
        memory_status TEXT DEFAULT 'pending',
        created_at TEXT NOT NULL,
        finished_at TEXT
    );

    CREATE TABLE IF NOT EXISTS segments (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        recording_id TEXT NOT NULL,
        spk TEXT NOT NULL,
        start_ms INTEGER NOT NULL,
        end_ms INTEGER NOT NULL,
        text TEXT NOT NULL,
        raw_text TEXT,
        FOREIGN KEY (recording_id) REFERENCES recordings(id) ON DELETE CASCADE
    );

    CREATE INDEX IF NOT EXISTS idx_segments_recording ON segments(recording_id);

    -- FTS5 全文索引虚拟表
    CREATE VIRTUAL TABLE IF NOT EXISTS segments_fts USING fts5(
        segment_id UNINDEXED,
        recording_id UNINDEXED,
        spk,
        text,
        tokenize = 'unicode61'
    );

    -- 说话人别名映射（S01 -> 姓名）
    CREATE TABLE IF NOT EXISTS speaker_aliases (
        recording_id TEXT NOT NULL,
        spk TEXT NOT NULL,
        real_name TEXT NOT NULL,
        PRIMARY KEY (recording_id, spk),
        FOREIGN KEY (recording_id) REFERENCES recordings(id) ON DELETE CASCADE
    );

    -- AI 会议纪要与待办
    CREATE TABLE IF NOT EXISTS summaries (
        recording_id TEXT PRIMARY KEY,
        scene TEXT NOT NULL,
        brief TEXT NOT NULL,
        background TEXT,
        tags_json TEXT NOT NULL DEFAULT '[]',
        sections_json TEXT NOT NULL DEFAULT '[]',
        key_points_json TEXT NOT NULL,
        decisions_json TEXT NOT NULL,
        speaker_insights_json TEXT NOT NULL DEFAULT '[]',
        ai_insights_json TEXT NOT NULL DEFAULT '[]',
        todos_json TEXT NOT NULL,
        open_questions_json TEXT NOT NULL,
        chapters_json TEXT NOT NULL DEFAULT '[]',
        raw_response TEXT,
        created_at TEXT NOT NULL,
        FOREIGN KEY (recording_id) REFERENCES recordings(id) ON DELETE CASCADE
    );

    -- 系统动态设置（存储配额、LLM 配置等）
    CREATE TABLE IF NOT EXISTS settings (
        key TEXT PRIMARY KEY,
        value TEXT NOT NULL
    );

    -- 知识库经验文档表（方案 C：pending 仅存 DB，approved 同时落盘物理 .md 文件）
    CREATE TABLE IF NOT EXISTS docs (
        id TEXT PRIMARY KEY,
        user_id TEXT DEFAULT 'user_default',
        title TEXT NOT NULL,
        category_path TEXT NOT NULL,
        tags_json TEXT NOT NULL DEFAULT '[]',
        content_md TEXT NOT NULL,
        file_path TEXT,
        source_recording_id TEXT,
        rule_id TEXT,
        status TEXT NOT NULL,
        created_at TEXT NOT NULL,
        updated_at TEXT NOT NULL
    );

    CREATE INDEX IF NOT EXISTS idx_docs_status ON docs(status);
    CREATE INDEX IF NOT EXISTS idx_docs_category ON docs(category_path);
    CREATE INDEX IF NOT EXISTS idx_docs_source ON docs(source_recording_id);
    -- user_id / memory_status 列的索引在下方迁移 ALTER 之后创建（旧库可能尚无这些列）

    -- 文档 FTS5 全文检索表
    CREATE VIRTUAL TABLE IF NOT EXISTS docs_fts USING fts5(
        doc_id UNINDEXED,
        title,
        category_path,
        tags,
        content_md,
        tokenize = 'unicode61'
    );

    -- 经验提炼规则库表
    CREATE TABLE IF NOT EXISTS doc_rules (
        id TEXT PRIMARY KEY,
        name TEXT NOT NULL,
        enabled INTEGER NOT NULL DEFAULT 1,
        target_category TEXT NOT NULL,
        match_keywords TEXT,
        match_scene TEXT,
        system_prompt TEXT NOT NULL,
        priority INTEGER NOT NULL DEFAULT 10,
        created_at TEXT NOT NULL,
        updated_at TEXT NOT NULL
    );

    -- 每日随身与工作流智能日结（L2 时间流）
    CREATE TABLE IF NOT EXISTS daily_digests (
        date TEXT NOT NULL,
        user_id TEXT DEFAULT 'user_default',
        title TEXT NOT NULL,
        timeline_json TEXT NOT NULL DEFAULT '[]',
        key_facts_json TEXT NOT NULL DEFAULT '[]',
        todos_json TEXT NOT NULL DEFAULT '[]',
        content_md TEXT NOT NULL,
        recording_ids_json TEXT NOT NULL DEFAULT '[]',
        file_path TEXT,
        created_at TEXT NOT NULL,
        updated_at TEXT NOT NULL,
        PRIMARY KEY (user_id, date)
    );

    CREATE INDEX IF NOT EXISTS idx_daily_digests_user ON daily_digests(user_id);

    -- 项目与话题记忆长期档案（L3 实体档案）
    CREATE TABLE IF NOT EXISTS projects (
        id TEXT PRIMARY KEY,
        name TEXT UNIQUE NOT NULL,
        description TEXT,
        status TEXT NOT NULL DEFAULT 'active',
        requirements_md TEXT NOT NULL DEFAULT '',
        decisions_md TEXT NOT NULL DEFAULT '',
        changelog_md TEXT NOT NULL DEFAULT '',
        dir_path TEXT,
        created_at TEXT NOT NULL,
        updated_at TEXT NOT NULL
    );

    CREATE TABLE IF NOT EXISTS project_recordings (
        project_id TEXT NOT NULL,
        recording_id TEXT NOT NULL,
        created_at TEXT NOT NULL,
        PRIMARY KEY (project_id, recording_id),
        FOREIGN KEY (project_id) REFERENCES projects(id) ON DELETE CASCADE,
        FOREIGN KEY (recording_id) REFERENCES recordings(id) ON DELETE CASCADE
    );

    -- 授权凭据与防篡改系统隐蔽表
    CREATE TABLE IF NOT EXISTS _sys_identity (
        key TEXT PRIMARY KEY,
        value TEXT NOT NULL,
        updated_at INTEGER NOT NULL
    );";
        cmd.ExecuteNonQuery();

        // ── 预置/升级经验文档提炼规则 ──────────────────────────────
        InitDefaultDocRules(conn);
        // Runs after InitDefaultDocRules, so a freshly seeded table already holds rule_daily_event
        // with current prompts and does not trigger a second reset.
        UpgradeDefaultDocRulesIfOutdated(conn);

        // 兼容旧库：尝试追加可能缺失的字段 (smart ALTER TABLE)
        try {
            // Each ALTER has its own try with an empty catch because SQLite throws when the column
            // already exists. One shared try would stop at the first column that exists. On a
            // fresh file most of these fail quietly, since the CREATE above already has them.
            // project and requirements_json are not in that CREATE, so those two are actually
            // added here even on a fresh file.
            cmd.CommandText = "ALTER TABLE recordings ADD COLUMN location TEXT;";
            cmd.ExecuteNonQuery();
        } catch {}
        try {
            cmd.CommandText = "ALTER TABLE recordings ADD COLUMN full_text TEXT;";
            cmd.ExecuteNonQuery();
        } catch {}
        try {
            cmd.CommandText = "ALTER TABLE recordings ADD COLUMN raw_text TEXT;";
            cmd.ExecuteNonQuery();
        } catch {}
        try {
            cmd.CommandText = "ALTER TABLE recordings ADD COLUMN record_mode TEXT DEFAULT 'ambient';";
            cmd.ExecuteNonQuery();
        } catch {}
        try {
            cmd.CommandText = "ALTER TABLE recordings ADD COLUMN meeting_topic TEXT;";
            cmd.ExecuteNonQuery();
        } catch {}
        try {
            cmd.CommandText = "ALTER TABLE recordings ADD COLUMN project TEXT;";
            cmd.ExecuteNonQuery();
        } catch {}
        try {
            cmd.CommandText = "ALTER TABLE recordings ADD COLUMN requirements_json TEXT;";
            cmd.ExecuteNonQuery();
        } catch {}
        
        try {
            cmd.CommandText = "ALTER TABLE recordings ADD COLUMN user_id TEXT DEFAULT 'user_default';";
            cmd.ExecuteNonQuery();
        } catch {}
        try {
            cmd.CommandText = "ALTER TABLE docs ADD COLUMN user_id TEXT DEFAULT 'user_default';";
            cmd.ExecuteNonQuery();
        } catch {}
        try {
            cmd.CommandText = "ALTER TABLE recordings ADD COLUMN refine_status TEXT DEFAULT 'none';";
            cmd.ExecuteNonQuery();
        } catch {}
        try {
            cmd.CommandText = "ALTER TABLE recordings ADD COLUMN memory_status TEXT DEFAULT 'pending';";
            cmd.ExecuteNonQuery();
        } catch {}
        try {
            // Created only after the memory_status ALTER, because on an older file the column may
            // not exist until that statement runs.
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_recordings_memory_status ON recordings(memory_status);";
            cmd.ExecuteNonQuery();
        } catch {}
        try {
            cmd.CommandText = "ALTER TABLE segments ADD COLUMN raw_text TEXT;";
            cmd.ExecuteNonQuery();
        } catch {}

        // 为历史数据补齐 user_id
        try {
            // Sets user_id to 'user_default' on rows where it is NULL or empty, then builds the
            // user_id indexes. Those indexes could not be created before the ALTER steps above had
            // ensured the column exists.
            cmd.CommandText = @"
    UPDATE recordings SET user_id = 'user_default' WHERE user_id IS NULL OR user_id = '';
    UPDATE docs SET user_id = 'user_default' WHERE user_id IS NULL OR user_id = '';
    CREATE INDEX IF NOT EXISTS idx_recordings_user ON recordings(user_id);
    CREATE INDEX IF NOT EXISTS idx_docs_user ON docs(user_id);";
            cmd.ExecuteNonQuery();
        } catch {}
        
        // ── 智能长连续切片与纪要图谱迁移 ────────────────
        MigrateAddColumn(cmd, "recordings", "parent_meeting_id TEXT");
        MigrateAddColumn(cmd, "recordings", "slice_index INTEGER DEFAULT 0");
        MigrateAddColumn(cmd, "recordings", "slice_offset_ms INTEGER DEFAULT 0");
        MigrateAddColumn(cmd, "recordings", "slice_kind TEXT DEFAULT 'full'");
        MigrateAddColumn(cmd, "recordings", "slice_boundaries_json TEXT");

        MigrateAddColumn(cmd, "segments", "spk_confidence REAL DEFAULT 1.0");
        MigrateAddColumn(cmd, "segments", "spk_source TEXT DEFAULT 'asr'");
        MigrateAddColumn(cmd, "segments", "spk_local TEXT");

        // The speakers table is created only here, not in the base schema. The two indexes need
        // parent_meeting_id and spk_source, which the migrations just above add, so this block
        // must stay after them.
        using (var speakersCmd = conn.CreateCommand())
        {
            speakersCmd.CommandText = @"
    CREATE TABLE IF NOT EXISTS speakers (
        id          TEXT PRIMARY KEY,
        name        TEXT NOT NULL,
        created_at  TEXT NOT NULL
    );

    CREATE INDEX IF NOT EXISTS idx_recordings_parent_meeting ON recordings(parent_meeting_id);
    CREATE INDEX IF NOT EXISTS idx_segments_spk_source ON segments(spk_source);";
            speakersCmd.ExecuteNonQuery();
        }

        // Older summaries tables get these as nullable columns with the same defaults; a fresh
        // table declares them NOT NULL.
        MigrateAddColumn(cmd, "summaries", "background TEXT");
        MigrateAddColumn(cmd, "summaries", "tags_json TEXT DEFAULT '[]'");
        MigrateAddColumn(cmd, "summaries", "sections_json TEXT DEFAULT '[]'");
        MigrateAddColumn(cmd, "summaries", "speaker_insights_json TEXT DEFAULT '[]'");
        MigrateAddColumn(cmd, "summaries", "ai_insights_json TEXT DEFAULT '[]'");
        MigrateAddColumn(cmd, "summaries", "chapters_json TEXT DEFAULT '[]'");

        // 旧库的 daily_digests 仅以 date 为主键（同日只能有一位用户的日结）：按 (user_id, date) 主键重建，保留已有日结
        using (var digestsCmd = conn.CreateCommand())
        {
            // pk is the column's 1-based position in the primary key, or 0 when it is not part of
            // the key. On a file built by the CREATE above, user_id comes first in PRIMARY KEY
            // (user_id, date), so pk is 1 and nothing happens. A missing column returns no row,
            // and the resulting null is treated as 0.
            digestsCmd.CommandText = "SELECT pk FROM pragma_table_info('daily_digests') WHERE name = 'user_id';";
            if ((long)(digestsCmd.ExecuteScalar() ?? 0L) == 0L)
            {
                // Create, copy, drop and rename run in one transaction so they take effect
                // together or not at all. Microsoft.Data.Sqlite requires a command to be enlisted
                // through its Transaction property while a transaction is active on the
                // connection.
                using var tx = conn.BeginTransaction();
                digestsCmd.Transaction = tx;
                digestsCmd.CommandText = @"
    CREATE TABLE daily_digests_new (
        date TEXT NOT NULL,
        user_id TEXT DEFAULT 'user_default',
        title TEXT NOT NULL,
        timeline_json TEXT NOT NULL DEFAULT '[]',
        key_facts_json TEXT NOT NULL DEFAULT '[]',
        todos_json TEXT NOT NULL DEFAULT '[]',
        content_md TEXT NOT NULL,
        recording_ids_json TEXT NOT NULL DEFAULT '[]',
        file_path TEXT,
        created_at TEXT NOT NULL,
        updated_at TEXT NOT NULL,
        PRIMARY KEY (user_id, date)
    );
    INSERT INTO daily_digests_new (date, user_id, title, timeline_json, key_facts_json, todos_json, content_md, recording_ids_json, file_path, created_at, updated_at)
    SELECT date, user_id, title, timeline_json, key_facts_json, todos_json, content_md, recording_ids_json, file_path, created_at, updated_at FROM daily_digests;
    DROP TABLE daily_digests;
    ALTER TABLE daily_digests_new RENAME TO daily_digests;
    CREATE INDEX IF NOT EXISTS idx_daily_digests_user ON daily_digests(user_id);";
                // Old rows keep their own user_id values. If two copied rows share a user_id and
                // date, they violate the new key and the INSERT throws. The uncommitted
                // transaction then rolls back on dispose, leaving the original table in place, and
                // the exception leaves the constructor.
                digestsCmd.ExecuteNonQuery();
                tx.Commit();
            }
        }

        // ── 多用户系统 L1 初始化：初始化默认用户 ──────────────────
        InitDefaultUsers(conn);
    }

    /// <summary>
    /// 智能 ALTER TABLE 列安检：在尝试增加列前先探测该列是否已在表内，保证在全版本顺序升级时 0 报错！
    /// </summary>
    private static void MigrateAddColumn(SqliteCommand cmd, string table, string columnDefinition)
    {
        // The column name is the text before the first space, for example "slice_index" from
        // "slice_index INTEGER DEFAULT 0".
        var colName = columnDefinition.Split(' ', 2)[0];
        cmd.CommandText = $"PRAGMA table_info({table});";
        bool exists = false;
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                // Ordinal 1 of table_info is the column name. The comparison ignores case,
                // matching how SQLite treats identifiers, so "Slice_Index" counts as present.
                if (string.Equals(reader.GetString(1), colName, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }
        if (exists) return;
        cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {columnDefinition};";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Seeds only when users has no rows. If every user has been deleted, the default admin is
    /// recreated on the next start.
    /// </summary>
    private static void InitDefaultUsers(SqliteConnection conn)
    {
        using var countCmd = conn.CreateCommand();
        countCmd.CommandText = "SELECT COUNT(*) FROM users;";
        var count = (long)(countCmd.ExecuteScalar() ?? 0L);
        if (count > 0) return;

        // Local time in round-trip ISO 8601 form, including the UTC offset; this is the same
        // format as the doc_rules timestamps.
        var nowStr = DateTime.Now.ToString("o");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
    INSERT INTO users (id, name, avatar, pin_hash, role, created_at)
    VALUES ('user_default', '默认成员', '👤', NULL, 'admin', $now);";
        cmd.Parameters.AddWithValue("$now", nowStr);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Upserts five built-in rules keyed by id. For an existing id, every field except created_at
    /// is overwritten, and enabled goes back to 1, so edits to a built-in rule are lost. Rules with
    /// other ids are left alone. Priorities range from 20 for rule_tech_review down to 1 for
    /// rule_general_summary; only rule_general_summary has neither keywords nor a scene.
    /// </summary>
    public static void ResetDefaultDocRules(SqliteConnection conn)
    {
        var nowStr = DateTime.Now.ToString("o");
        using var cmd = conn.CreateCommand();

        cmd.CommandText = @"
    INSERT INTO doc_rules (id, name, enabled, target_category, match_keywords, match_scene, system_prompt, priority, created_at, updated_at)
    VALUES 
    (
        'rule_daily_event',
        '随身日常事件记录与精炼',
        1,
        '随身记忆/日常备忘',
        NULL,
        'ambient',
        '你是一位客观干练的随身日常事件精炼与备忘管家。请根据日常随身录音转写稿，做高浓度的事件精炼与事实留存。严格过滤寒暄客套（“你好”、“吃了吗”）、语气助词与琐碎八卦。不需要写大段总结，绝不推导应对方案，不需要生成行动项。仅提炼：1. 事项概览（1~3句话简述发生何事、涉及人物与背景）；2. 关键事实与记录细节（分点清晰记录对话涉及的核心信息、数字、时间与备忘要点）；3. 备忘要点（若有特定提醒事项则列出，若无则省略）。语言极简，客观真实。',
        10,
        $now,
        $now
    ),
    (
        'rule_meeting_summary',
        '会议纪要与决议事项',
        1,
        '工作沉淀/会议共识',
        NULL,
        'meeting',
        '你是一位严谨客观的会议记录与决策事项整理专家。请根据会议录音转写文本，提炼客观结构化的会议纪要（标准 Markdown 格式）。包含：1. 核心议题与讨论背景；2. 关键事实与现状细节；3. 达成的共识与决定（若无则注明“未形成定论”）；4. 讨论提及的应对方案（仅客观总结讨论过的方案，绝不自行推导衍生）；5. 行动项与后续安排（Action Items，明确责任人与截止时间）。过滤寒暄与八卦。',
        10,
        $now,
        $now
    ),
    (
        'rule_tech_review',
        '工作复盘与讨论事项沉淀',
        1,
        '工作沉淀/经验复盘',
        '讨论,评审,对齐,同步,沟通,汇报,复盘,流程,规范,架构,方案,接口,优化,排查,并发,bug,性能,模型,数据',
        'meeting',
        '你是一位严谨客观的随身记忆与工作复盘专家。请根据录音转写文本，提炼具有长期留存价值的工作复盘与讨论总结文档（标准 Markdown 格式）。包含：1. 讨论背景与核心议题；2. 关键事实、现状痛点与排查过程；3. 达成的共识与决定（若无则注明“未形成定论”）；4. 对话中实际商定或讨论的应对方案（仅客观总结讨论过的方案，绝不自行推导、扩写或编写虚构代码/配置）；5. 明确的待办事项与责任人（若无则不列）。语言简明精炼，全面过滤寒暄、口水话与无关八卦。',
        20,
        $now,
        $now
    ),
    (
        'rule_business_consensus',
        '商务交流与业务共识记录',
        1,
        '商务与需求/合作共识',
        '客户,需求,方案,商务,报价,交付,验收,合作,签约,反馈,预算,合同,节点,采购,供应商',
        'meeting',
        '你是一位敏锐严谨的商务交流与业务沟通整理专家。请根据录音转写文本，提炼客观结构化的业务沟通与合作共识记录（标准 Markdown 格式）。包含：1. 核心诉求与业务背景；2. 双方明确阐述的关键事实、数字指标与诉求细节；3. 双方达成一致的共识、承诺与约定；4. 待确认风险、分歧或未决事项；5. 明确的后续行动项与分工。忠于原声事实，绝不凭空推导未经讨论的承诺，过滤无关闲聊客套。',
        15,
        $now,
        $now
    ),
    (
        'rule_general_summary',
        '通用随想与备忘杂记',
        1,
        '日常沉淀/随身备忘',
        NULL,
        NULL,
        '你是一位客观干练的随身记忆管家。请根据录音转写文本，进行核心事件精炼与事实备忘记录。过滤寒暄客套与八卦琐事，不做多余的主观推导。提炼：1. 事项概览；2. 关键事实与记录细节；3. 备忘要点（若有）。排版清晰简洁，忠实记录真实信息。',
        1,
        $now,
        $now
    )
    ON CONFLICT(id) DO UPDATE SET
        name = excluded.name,
        enabled = excluded.enabled,
        target_category = excluded.target_category,
        match_keywords = excluded.match_keywords,
        match_scene = excluded.match_scene,
        system_prompt = excluded.system_prompt,
        priority = excluded.priority,
        updated_at = excluded.updated_at;";
        // A single $now parameter fills created_at and updated_at for all five rows. On conflict
        // only updated_at takes the new value.
        cmd.Parameters.AddWithValue("$now", nowStr);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Seeds only when doc_rules is empty. If it holds any row, even one custom rule, seeding is
    /// skipped, and UpgradeDefaultDocRulesIfOutdated decides whether a reset follows.
    /// </summary>
    private static void InitDefaultDocRules(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM doc_rules;";
        var count = (long)(cmd.ExecuteScalar() ?? 0L);
        if (count > 0) return;

        ResetDefaultDocRules(conn);
    }

    /// <summary>
    /// Each probe is a COUNT over one rule id. For example, a table holding only a custom rule
    /// gives hasDaily false, and the reset adds all five built-ins. The LIKE checks match listed
    /// phrases in older prompt or category text. A later edit that reintroduces one of those
    /// phrases also forces a reset on the next start.
    /// </summary>
    public static void UpgradeDefaultDocRulesIfOutdated(SqliteConnection conn)
    {
        using var dailyRuleCmd = conn.CreateCommand();
        dailyRuleCmd.CommandText = "SELECT COUNT(*) FROM doc_rules WHERE id = 'rule_daily_event';";
        var hasDaily = (long)(dailyRuleCmd.ExecuteScalar() ?? 0L) > 0L;

        using var techRuleCmd = conn.CreateCommand();
        techRuleCmd.CommandText = "SELECT COUNT(*) FROM doc_rules WHERE id = 'rule_tech_review' AND (system_prompt LIKE '%伪代码%' OR system_prompt LIKE '%技术选型决策%');";
        var isOutdatedTech = (long)(techRuleCmd.ExecuteScalar() ?? 0L) > 0L;

        using var generalRuleCmd = conn.CreateCommand();
        generalRuleCmd.CommandText = "SELECT COUNT(*) FROM doc_rules WHERE id = 'rule_general_summary' AND (system_prompt LIKE '%行动项%' OR system_prompt LIKE '%核心议题%' OR system_prompt LIKE '%核心讨论主题%' OR target_category LIKE '%经验提炼%');";
        var isOutdatedGeneral = (long)(generalRuleCmd.ExecuteScalar() ?? 0L) > 0L;

        // Any single condition is enough to reset. A reset overwrites all five built-in rules, not
        // only the outdated one.
        if (!hasDaily || isOutdatedTech || isOutdatedGeneral)
        {
            ResetDefaultDocRules(conn);
        }
    }
}
