using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Chess.Data;

/// <summary>
/// 单用途 SQLite 数据库（DB）。
/// 现在放的东西：棋局、信息库、设置、著名棋局。
/// 方法都是同步阻塞的。
/// </summary>
public sealed class ChessDb
{
    private const int SchemaVersion = 3;
    /// <summary>
    /// Fixed width, no fractional seconds, no zone. GetGames sorts these strings in SQL, so text
    /// order matches time order only while every row uses this exact format.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>
    /// Built once in the constructor. Open makes a new connection from it on every call.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Absolute path, resolved against the working directory at construction, so a later change of
    /// directory does not move the database.
    /// </summary>
    public string FilePath { get; }

    public ChessDb(string filePath)
    {
        // For example "chess.db" becomes "<current dir>/chess.db". This is also the DataSource
        // used below.
        FilePath = Path.GetFullPath(filePath);
        // SQLite creates a missing database file but not a missing folder, so the parent folder is
        // made first.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // ReadWriteCreate makes the file on first open. ForeignKeys is set for every connection
        // opened from this string.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
        }.ToString();
    }

    /// <summary>默认库放在 exe 旁边。复制整个文件夹就是完整备份。</summary>
    public static string DefaultPath =>
        Path.Combine(AppContext.BaseDirectory, "chess.db");

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. Each method here does that
    /// with "using".
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    // ------------------------------------------------------------------ 结构

    /// <summary>
    /// 按 user_version 增量升级。SQLite 的 DDL 可以放进事务里（只有 VACUUM 不行），
    /// 升级出错就整段回滚、绝不半套。
    /// </summary>
    public void Initialize()
    {
        using var conn = Open();

        // WAL：写入先落在 -wal 侧文件，不破坏主文件——掉电也不会损坏库。
        using (var cmd = conn.CreateCommand())
        {
            // SQLite cannot change journal mode inside a transaction, so this runs before
            // BeginTransaction. WAL mode is stored in the file, so running it again on later
            // starts changes nothing.
            cmd.CommandText = "PRAGMA journal_mode = WAL;";
            cmd.ExecuteNonQuery();
        }

        int version;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA user_version;";
            // A brand-new file reports 0, so all three blocks below run. A file at version 1 skips
            // the first block, runs blocks 2 and 3, then ends at 3.
            version = Convert.ToInt32(cmd.ExecuteScalar());
        }

        // Checked before any write, so an older program leaves a newer file untouched.
        if (version > SchemaVersion)
            throw new InvalidOperationException(
                $"数据库版本 {version} 比程序支持的 {SchemaVersion} 新，请升级程序。");

        // If any Exec throws, the transaction is disposed without Commit and rolls back, and
        // user_version keeps its old value.
        using var tx = conn.BeginTransaction();
        if (version < 1)
        {
            Exec(conn, tx, """
                CREATE TABLE Games (
                    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
                    White     TEXT    NOT NULL,                -- 红方
                    Black     TEXT    NOT NULL,                -- 黑方
                    Result    TEXT    NOT NULL DEFAULT '*',    -- 1-0 / 0-1 / 1/2-1/2 / * (未结束)
                    Moves     TEXT    NOT NULL DEFAULT '',     -- 主变着法，ICCS，空格分隔
                    CreatedAt TEXT    NOT NULL                 -- ISO 8601 本地时间
                );
                CREATE INDEX IX_Games_CreatedAt ON Games(CreatedAt);
                """);
        }
        // Rows that already exist receive the column defaults. Their UpdatedAt becomes '', which
        // GetGames handles by sorting on CreatedAt instead.
        if (version < 2)
        {
            Exec(conn, tx, """
                ALTER TABLE Games ADD COLUMN Title     TEXT    NOT NULL DEFAULT '';
                ALTER TABLE Games ADD COLUMN Pgn       TEXT    NOT NULL DEFAULT '';  -- 完整棋谱（含变招、注释）
                ALTER TABLE Games ADD COLUMN Mode      INTEGER NOT NULL DEFAULT 0;   -- 0 人人, 1 人机
                ALTER TABLE Games ADD COLUMN UpdatedAt TEXT    NOT NULL DEFAULT '';

                CREATE TABLE Library (
                    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    Kind        INTEGER NOT NULL,              -- 1 开局库, 2 古谱, 3 飞刀, 4 经典残局, 5 基本杀法, 6 局面库
                    Collection  TEXT    NOT NULL DEFAULT '',   -- 分组 / 谱名
                    Name        TEXT    NOT NULL,
                    Description TEXT    NOT NULL DEFAULT '',
                    Pgn         TEXT    NOT NULL,
                    SortOrder   INTEGER NOT NULL DEFAULT 0,
                    CreatedAt   TEXT    NOT NULL
                );
                CREATE INDEX IX_Library_Kind ON Library(Kind, Collection, SortOrder);

                CREATE TABLE Settings (
                    Key   TEXT PRIMARY KEY,
                    Value TEXT NOT NULL
                );
                """);
        }
        // Version 3 only adds the FamousGames table and its grouping index. Games and Library are
        // not changed.
        if (version < 3)
        {
            Exec(conn, tx, """
                CREATE TABLE FamousGames (
                    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
                    Category   TEXT    NOT NULL DEFAULT '',   -- 大类：近代名局 / 名家专集 / 全国大赛 / 我的导入
                    Collection TEXT    NOT NULL DEFAULT '',   -- 分组：书名、专集名或赛事名
                    Title      TEXT    NOT NULL DEFAULT '',
                    Red        TEXT    NOT NULL DEFAULT '',
                    Black      TEXT    NOT NULL DEFAULT '',
                    RedTeam    TEXT    NOT NULL DEFAULT '',
                    BlackTeam  TEXT    NOT NULL DEFAULT '',
                    Date       TEXT    NOT NULL DEFAULT '',   -- 对局时间，照原资料（1979-09-18、1930年代 …）
                    Event      TEXT    NOT NULL DEFAULT '',   -- 出处：赛事名 / 书名
                    Round      TEXT    NOT NULL DEFAULT '',
                    Place      TEXT    NOT NULL DEFAULT '',
                    Result     TEXT    NOT NULL DEFAULT '*',  -- 1-0 / 0-1 / 1/2-1/2 / *
                    Opening    TEXT    NOT NULL DEFAULT '',
                    Remark     TEXT    NOT NULL DEFAULT '',
                    Pgn        TEXT    NOT NULL,
                    SortOrder  INTEGER NOT NULL DEFAULT 0,
                    CreatedAt  TEXT    NOT NULL
                );
                CREATE INDEX IX_Famous_Group ON FamousGames(Category, Collection, SortOrder);
                """);
        }
        Exec(conn, tx, $"PRAGMA user_version = {SchemaVersion};");
        tx.Commit();
    }

    /// <summary>
    /// Microsoft.Data.Sqlite rejects a command on a connection with a pending transaction unless
    /// the command names that transaction. A CommandText holding several statements runs them in
    /// sequence.
    /// </summary>
    private static void Exec(SqliteConnection conn, SqliteTransaction tx, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------ 对局

    private static string Now() =>
        DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Empty, malformed or legacy strings give the fallback instead of throwing. The invariant
    /// culture matches the way Now writes the values.
    /// </summary>
    private static DateTime ParseTime(string s, DateTime fallback) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : fallback;

    /// <summary>
    /// The red and black arguments go into the White and Black columns. CreatedAt and UpdatedAt
    /// both get the same $now value.
    /// </summary>
    public long InsertGame(string title, string red, string black, string result,
        string moves, string pgn, int mode = 0)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // ExecuteScalar returns the first column of the first result row, which here comes from
        // the SELECT. last_insert_rowid is per connection, and this connection is fresh, so it is
        // this insert's id.
        cmd.CommandText = """
            INSERT INTO Games (Title, White, Black, Result, Moves, Pgn, Mode, CreatedAt, UpdatedAt)
            VALUES ($title, $red, $black, $result, $moves, $pgn, $mode, $now, $now);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$title", title);
        cmd.Parameters.AddWithValue("$red", red);
        cmd.Parameters.AddWithValue("$black", black);
        cmd.Parameters.AddWithValue("$result", result);
        cmd.Parameters.AddWithValue("$moves", moves);
        cmd.Parameters.AddWithValue("$pgn", pgn);
        cmd.Parameters.AddWithValue("$mode", mode);
        cmd.Parameters.AddWithValue("$now", Now());
        // SQLite integers come back as boxed Int64, so the direct cast to long matches.
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// CreatedAt and Mode are left as they were. An id with no row updates nothing and raises no
    /// error.
    /// </summary>
    public void UpdateGame(long id, string title, string red, string black,
        string result, string moves, string pgn)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE Games SET Title = $title, White = $red, Black = $black, Result = $result,
                             Moves = $moves, Pgn = $pgn, UpdatedAt = $now
            WHERE Id = $id;
            """;
        cmd.Parameters.AddWithValue("$title", title);
        cmd.Parameters.AddWithValue("$red", red);
        cmd.Parameters.AddWithValue("$black", black);
        cmd.Parameters.AddWithValue("$result", result);
        cmd.Parameters.AddWithValue("$moves", moves);
        cmd.Parameters.AddWithValue("$pgn", pgn);
        cmd.Parameters.AddWithValue("$now", Now());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing id deletes nothing and does not throw.
    /// </summary>
    public void DeleteGame(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Games WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>最近改动的局排前面。</summary>
    public List<GameRecord> GetGames()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // UpdatedAt is '' on rows carried over from version 1, so those rows sort by CreatedAt. Id
        // DESC breaks ties between rows saved within the same second.
        cmd.CommandText = """
            SELECT Id, Title, White, Black, Result, Moves, Pgn, Mode, CreatedAt, UpdatedAt
            FROM Games ORDER BY CASE WHEN UpdatedAt = '' THEN CreatedAt ELSE UpdatedAt END DESC, Id DESC;
            """;
        using var r = cmd.ExecuteReader();
        var list = new List<GameRecord>();
        while (r.Read())
        {
            // An unparsable CreatedAt becomes DateTime.MinValue. An empty UpdatedAt falls back to
            // that created value, so ('2024…', '') gives equal created and updated times.
            var created = ParseTime(r.GetString(8), DateTime.MinValue);
            // Reader indices follow the SELECT column list above. Any change to that list has to
            // shift these positions as well.
            list.Add(new GameRecord(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.GetString(4), r.GetString(5), r.GetString(6), r.GetInt32(7), created,
                ParseTime(r.GetString(9), created)));
        }
        return list;
    }

    // ------------------------------------------------------------------ 信息库

    /// <summary>
    /// 向信息库导入一个条目。返回新行 id。
    /// </summary>
    public long InsertLibrary(LibraryKind kind, string collection, string name,
        string description, string pgn, int sortOrder = 0)
    {
        // With the default sortOrder of 0, single inserts in one collection tie and are then
        // ordered by Id in GetLibrary.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO Library (Kind, Collection, Name, Description, Pgn, SortOrder, CreatedAt)
            VALUES ($kind, $collection, $name, $description, $pgn, $sort, $now);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$kind", (int)kind);
        cmd.Parameters.AddWithValue("$collection", collection);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$description", description);
        cmd.Parameters.AddWithValue("$pgn", pgn);
        cmd.Parameters.AddWithValue("$sort", sortOrder);
        cmd.Parameters.AddWithValue("$now", Now());
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>批量导入：一个事务、一条预编译语句。</summary>
    public void InsertLibraryBatch(LibraryKind kind, IEnumerable<LibraryPack.Entry> entries)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // 在本事务里数出当前条数作顺序基准。
        int order;
        using (var cnt = conn.CreateCommand())
        {
            cnt.Transaction = tx;
            cnt.CommandText = "SELECT COUNT(*) FROM Library WHERE Kind = $kind;";
            cnt.Parameters.AddWithValue("$kind", (int)kind);
            order = Convert.ToInt32(cnt.ExecuteScalar());
        }
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO Library (Kind, Collection, Name, Description, Pgn, SortOrder, CreatedAt)
            VALUES ($kind, $collection, $name, $description, $pgn, $sort, $now);
            """;
        // The typed parameters are created once and only their Value changes per entry, so one
        // prepared statement serves the whole batch.
        SqliteParameter pCol = cmd.Parameters.Add("$collection", SqliteType.Text),
            pName = cmd.Parameters.Add("$name", SqliteType.Text),
            pDesc = cmd.Parameters.Add("$description", SqliteType.Text),
            pPgn = cmd.Parameters.Add("$pgn", SqliteType.Text),
            pOrder = cmd.Parameters.Add("$sort", SqliteType.Integer);
        cmd.Parameters.AddWithValue("$kind", (int)kind);
        // Every row in the batch shares this one CreatedAt.
        cmd.Parameters.AddWithValue("$now", Now());
        // entries is enumerated inside the transaction. An exception from the sequence or from an
        // insert skips Commit, so the dispose rolls back and no entry from the batch is kept.
        foreach (var e in entries)
        {
            pCol.Value = e.Collection;
            pName.Value = e.Name;
            pDesc.Value = e.Description;
            pPgn.Value = e.Pgn;
            pOrder.Value = order++;
            cmd.ExecuteNonQuery();
        }
        // The inserted rows become visible to other connections only here.
        tx.Commit();
    }

    /// <summary>
    /// Returns the distinct Collection names for one kind. The default HashSet comparer is ordinal
    /// and case-sensitive.
    /// </summary>
    public HashSet<string> GetLibraryCollections(LibraryKind kind)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT Collection FROM Library WHERE Kind = $kind;";
        cmd.Parameters.AddWithValue("$kind", (int)kind);
        using var r = cmd.ExecuteReader();
        var set = new HashSet<string>();
        while (r.Read()) set.Add(r.GetString(0));
        return set;
    }

    /// <summary>
    /// Kind, Pgn, SortOrder and CreatedAt stay unchanged. An unknown id affects no row.
    /// </summary>
    public void UpdateLibrary(long id, string collection, string name, string description)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Library SET Collection = $collection, Name = $name, Description = $description WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$collection", collection);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$description", description);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing id deletes nothing and does not throw.
    /// </summary>
    public void DeleteLibrary(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Library WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no row has this id. The stored integer is cast straight to LibraryKind.
    /// </summary>
    public LibraryEntry? GetLibraryEntry(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Kind, Collection, Name, Description, Pgn, SortOrder, CreatedAt FROM Library WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read()
            ? new LibraryEntry(r.GetInt64(0), (LibraryKind)r.GetInt32(1), r.GetString(2),
                r.GetString(3), r.GetString(4), r.GetString(5), r.GetInt32(6), ParseTime(r.GetString(7), DateTime.MinValue))
            : null;
    }

    /// <summary>
    /// Id is the last sort key, so entries with equal Collection and SortOrder keep their insert
    /// order.
    /// </summary>
    public List<LibraryEntry> GetLibrary(LibraryKind kind)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, Kind, Collection, Name, Description, Pgn, SortOrder, CreatedAt
            FROM Library WHERE Kind = $kind ORDER BY Collection, SortOrder, Id;
            """;
        cmd.Parameters.AddWithValue("$kind", (int)kind);
        using var r = cmd.ExecuteReader();
        var list = new List<LibraryEntry>();
        while (r.Read())
            list.Add(new LibraryEntry(r.GetInt64(0), (LibraryKind)r.GetInt32(1), r.GetString(2),
                r.GetString(3), r.GetString(4), r.GetString(5), r.GetInt32(6), ParseTime(r.GetString(7), DateTime.MinValue)));
        return list;
    }

    // ------------------------------------------------------------------ Settings

    public string? GetSetting(string key)
    {
        // ExecuteScalar yields null when there is no row, so a missing key returns null rather
        // than throwing.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key = $key;";
        cmd.Parameters.AddWithValue("$key", key);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Inserts a new key or overwrites the value of an existing key.
    /// </summary>
    public void SetSetting(string key, string value)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // excluded.Value is the value this INSERT proposed, so a key that already exists gets its
        // Value replaced in place.
        cmd.CommandText = "INSERT INTO Settings (Key, Value) VALUES ($key, $value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// VACUUM INTO 先做出一个完整、干净、可独立使用的副本。
    /// 给"备份"按钮用——目标文件必须不存在，已有的先删掉。
    /// </summary>
    public void BackupTo(string path)
    {
        // VACUUM INTO fails when the target file already exists and is not empty, so any old file
        // is removed first.
        if (File.Exists(path)) File.Delete(path);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // VACUUM cannot run inside a transaction, so this command has none. VACUUM INTO accepts an
        // expression, which lets the path be a bound parameter.
        cmd.CommandText = "VACUUM INTO $path;";
        cmd.Parameters.AddWithValue("$path", path);
        cmd.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------ 著名棋局

    private const string FamousColumns =
        "Id, Category, Collection, Title, Red, Black, RedTeam, BlackTeam, Date, Event, Round, Place, Result, Opening, Remark, SortOrder";

    /// <summary>
    /// The indices 0 to 15 follow FamousColumns, which leaves out Pgn. The two have to change
    /// together.
    /// </summary>
    private static FamousGame ReadFamous(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
        r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10), r.GetString(11),
        r.GetString(12), r.GetString(13), r.GetString(14), r.GetInt32(15));

    /// <summary>一个事务批量导入。SortOrder 为负则续接当前最大值。返回最后一行的 id。</summary>
    public long InsertFamousBatch(IEnumerable<FamousGame> games)
    {
        // SortOrder numbering and all inserts share one transaction. A failure anywhere rolls back
        // the whole batch.
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        int order;
        using (var s = conn.CreateCommand())
        {
            s.Transaction = tx;
            // Gives the next free SortOrder. On an empty table MAX is NULL, COALESCE turns it into
            // -1, and the result is 0. With a current maximum of 41 it gives 42.
            s.CommandText = "SELECT COALESCE(MAX(SortOrder), -1) + 1 FROM FamousGames;";
            order = Convert.ToInt32(s.ExecuteScalar());
        }
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO FamousGames (Category, Collection, Title, Red, Black, RedTeam, BlackTeam, Date, Event, Round, Place,
                                     Result, Opening, Remark, Pgn, SortOrder, CreatedAt)
            VALUES ($category, $collection, $title, $red, $black, $redTeam, $blackTeam, $date, $event, $round, $place,
                    $result, $opening, $remark, $pgn, $sort, $now);
            SELECT last_insert_rowid();
            """;
        // Text parameters are keyed without the '$' prefix. Only their values change inside the
        // loop.
        var names = new[] { "category", "collection", "title", "red", "black", "redTeam", "blackTeam",
            "date", "event", "round", "place", "result", "opening", "remark", "pgn" };
        var p = new Dictionary<string, SqliteParameter>();
        foreach (var n in names) p[n] = cmd.Parameters.Add("$" + n, SqliteType.Text);
        var pSort = cmd.Parameters.Add("$sort", SqliteType.Integer);
        cmd.Parameters.AddWithValue("$now", Now());
        long id = 0;
        foreach (var g in games)
        {
            p["category"].Value = g.Category;
            p["collection"].Value = g.Collection;
            p["title"].Value = g.Title;
            p["red"].Value = g.Red;
            p["black"].Value = g.Black;
            p["redTeam"].Value = g.RedTeam;
            p["blackTeam"].Value = g.BlackTeam;
            p["date"].Value = g.Date;
            p["event"].Value = g.Event;
            p["round"].Value = g.Round;
            p["place"].Value = g.Place;
            p["result"].Value = g.Result;
            p["opening"].Value = g.Opening;
            p["remark"].Value = g.Remark;
            p["pgn"].Value = g.Pgn;
            // With a maximum of 41, games sent with SortOrder -1, -1 and 7 are stored as 42, 43
            // and 7. An explicit value does not advance the counter.
            pSort.Value = g.SortOrder < 0 ? order++ : g.SortOrder;
            // Each call runs the insert and the SELECT. id ends up holding the last row's id, or
            // stays 0 when games is empty.
            id = (long)cmd.ExecuteScalar()!;
        }
        // The inserted games become visible to other connections only after this commit.
        tx.Commit();
        return id;
    }

    /// <summary>只改资料字段，Pgn 与 SortOrder 不动。</summary>
    public void UpdateFamousInfo(FamousGame g)
    {
        // The row is chosen by g.Id. CreatedAt is left unchanged as well.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE FamousGames SET Category = $category, Collection = $collection, Title = $title, Red = $red, Black = $black,
                RedTeam = $redTeam, BlackTeam = $blackTeam, Date = $date, Event = $event, Round = $round, Place = $place,
                Result = $result, Opening = $opening, Remark = $remark
            WHERE Id = $id;
            """;
        cmd.Parameters.AddWithValue("$category", g.Category);
        cmd.Parameters.AddWithValue("$collection", g.Collection);
        cmd.Parameters.AddWithValue("$title", g.Title);
        cmd.Parameters.AddWithValue("$red", g.Red);
        cmd.Parameters.AddWithValue("$black", g.Black);
        cmd.Parameters.AddWithValue("$redTeam", g.RedTeam);
        cmd.Parameters.AddWithValue("$blackTeam", g.BlackTeam);
        cmd.Parameters.AddWithValue("$date", g.Date);
        cmd.Parameters.AddWithValue("$event", g.Event);
        cmd.Parameters.AddWithValue("$round", g.Round);
        cmd.Parameters.AddWithValue("$place", g.Place);
        cmd.Parameters.AddWithValue("$result", g.Result);
        cmd.Parameters.AddWithValue("$opening", g.Opening);
        cmd.Parameters.AddWithValue("$remark", g.Remark);
        cmd.Parameters.AddWithValue("$id", g.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing id deletes nothing and does not throw.
    /// </summary>
    public void DeleteFamous(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM FamousGames WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>按需取一局的棋谱——列表查询不带 Pgn 列。</summary>
    public string GetFamousPgn(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Pgn FROM FamousGames WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        // A missing id gives "" rather than null.
        return cmd.ExecuteScalar() as string ?? "";
    }

    public List<FamousGroup> GetFamousGroups()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Groups are ordered by their smallest SortOrder, so a group appears where its
        // earliest-numbered game sits. A batch that continues the maximum therefore places new
        // groups after the older ones.
        cmd.CommandText = """
            SELECT Category, Collection, COUNT(*), MIN(SortOrder) FROM FamousGames
            GROUP BY Category, Collection ORDER BY MIN(SortOrder);
            """;
        using var r = cmd.ExecuteReader();
        var list = new List<FamousGroup>();
        while (r.Read()) list.Add(new FamousGroup(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3)));
        return list;
    }

    /// <summary>
    /// 各条件之间是 AND。关键词按空格拆开，每个都要在某一元信息列里出现。
    /// 指定分组时按 SortOrder 排，否则按日期；最多返回 limit 条。
    /// </summary>
    public List<FamousGame> QueryFamous(string? category = null, string? collection = null,
        string? player = null, string? keyword = null, int limit = 3000)
    {
        // Every value the caller passes goes through a parameter. Only fixed SQL fragments and the
        // integer limit are spliced into the text.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        var where = new List<string>();
        // A null category or collection means no filter. An empty string is still a filter and
        // matches only empty values.
        if (category != null) { where.Add("Category = $category"); cmd.Parameters.AddWithValue("$category", category); }
        if (collection != null) { where.Add("Collection = $collection"); cmd.Parameters.AddWithValue("$collection", collection); }
        // A blank player is ignored. Otherwise the trimmed name is wrapped in %…% and matched as a
        // substring. SQLite LIKE ignores case only for ASCII letters.
        if (!string.IsNullOrWhiteSpace(player))
        {
            where.Add("(Red LIKE $player OR Black LIKE $player OR Title LIKE $player)");
            cmd.Parameters.AddWithValue("$player", "%" + player.Trim() + "%");
        }
        int i = 0;
        // For example "Liu 1979" makes $k0 = '%Liu%' and $k1 = '%1979%'. Each keyword has to hit
        // at least one of the nine columns, and the keyword groups are joined with AND.
        foreach (var kw in (keyword ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = "$k" + i++;
            where.Add($"(Red LIKE {p} OR Black LIKE {p} OR Event LIKE {p} OR Title LIKE {p} OR Opening LIKE {p} " +
                      $"OR Date LIKE {p} OR Collection LIKE {p} OR RedTeam LIKE {p} OR BlackTeam LIKE {p})");
            cmd.Parameters.AddWithValue(p, "%" + kw + "%");
        }
        // Date is text stored as given, so date sorting is string order, with SortOrder breaking
        // ties.
        string order = collection != null ? "SortOrder" : "Date, SortOrder";
        // With no conditions there is no WHERE clause. limit is an int, so splicing it in adds
        // only digits.
        cmd.CommandText = $"SELECT {FamousColumns} FROM FamousGames"
            + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
            + $" ORDER BY {order} LIMIT {limit};";
        using var r = cmd.ExecuteReader();
        var list = new List<FamousGame>();
        while (r.Read()) list.Add(ReadFamous(r));
        return list;
    }

    /// <summary>
    /// Uses the same substring rule as the player filter, but the name is not trimmed. An empty
    /// name becomes '%%' and counts every game.
    /// </summary>
    public int CountFamousByPlayer(string name)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM FamousGames WHERE Red LIKE $p OR Black LIKE $p OR Title LIKE $p;";
        cmd.Parameters.AddWithValue("$p", "%" + name + "%");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// 一次读出各局的红方、黑方、标题，在内存里做子串匹配，返回 名称 → 局数。
    /// 省得每个名字单独发一次查询。
    /// </summary>
    public Dictionary<string, int> CountFamousByPlayers(IEnumerable<string> names)
    {
        // Distinct is needed because ToDictionary throws on duplicate keys. Every distinct name
        // starts at 0.
        var list = names.Distinct().ToList();
        var counts = list.ToDictionary(n => n, _ => 0);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Red, Black, Title FROM FamousGames;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var red = r.GetString(0);
            var blk = r.GetString(1);
            var title = r.GetString(2);
            // Ordinal Contains is case-sensitive, unlike ASCII LIKE, so a Latin-letter name can
            // count differently here than in CountFamousByPlayer. The || means a game counts once
            // even when the name appears in several of its columns. The work grows with rows times
            // names.
            foreach (var p in list)
                if (red.Contains(p, StringComparison.Ordinal) || blk.Contains(p, StringComparison.Ordinal) ||
                    title.Contains(p, StringComparison.Ordinal))
                    counts[p]++;
        }
        // Every distinct input name is a key, including names that matched no game.
        return counts;
    }
}
