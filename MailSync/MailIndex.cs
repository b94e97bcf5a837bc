/*
 * Indexes mail from one Outlook account into a SQLite database through late-bound COM calls. Sync
 * opens the database, builds the schema, finds the account's store by name and walks its folders
 * recursively inside one transaction. Walk skips excluded folders and hands mail folders to
 * SyncFolder. SyncFolder inserts a new mail into both mails and mails_fts under the same id, or
 * rewrites a moved mail's location. Every step shares one Ctx holding the connection, the
 * transaction, the mode, the counters and the set of seen Message-IDs. A full pass runs
 * DeleteMissing before the single commit, so inserts, updates and deletes are stored together or
 * not at all.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace MailSync;

/// <summary>
/// Outlookのメールフォルダを走査して、ローカルのDBへ索引化する。
/// </summary>
public static class MailIndex
{
    /// <summary>
    /// Both property tags are read through the item's PropertyAccessor in GetMessageId and
    /// GetSenderEmail, where any exception from the read becomes an empty string instead of an
    /// error.
    /// </summary>
    const string MessageIdProp = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";
    const string SenderSmtpProp = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";
    /// <summary>
    /// The same cut text goes into both mails.body and mails_fts, so search only sees the start of
    /// each mail.
    /// </summary>
    const int BodyLimit = 2000;                  // 本文の保存上限（文字数）

    // Outlookの既定フォルダ番号。
    // 削除済み/下書き/迷惑メールは同期対象外。
    const int OlMailItem = 0;
    const int OlFolderDeletedItems = 3;
    const int OlFolderSentMail = 5;
    const int OlFolderDrafts = 16;
    const int OlFolderJunk = 23;

    /// <summary>索引の対象アカウントのメールアドレス。設定ファイルから読む。</summary>
    public static string AccountName => SettingsStore.Load().AccountName;

    public static string DbPath => Path.Combine(AppPaths.DataDir, "mail.db");

    /// <summary>
    /// Per-run state built once in Sync and handed to every level of the walk; all methods below
    /// count into its Result and run their SQL on its single connection and transaction.
    /// </summary>
    private sealed class Ctx
    {
        public SqliteConnection Con = null!;
        public SqliteTransaction Tx = null!;
        public SyncMode Mode;
        public SyncResult Result = null!;
        public Action<string> Log = null!;
        /// <summary>
        /// Stays null outside a full pass; SyncFolder adds through ?. so only a full pass collects
        /// keys, and DeleteMissing treats every row whose message_id is absent as gone.
        /// </summary>
        public HashSet<string>? Seen;            // Outlookで見つかったMessage-ID（削除検出用）
        /// <summary>
        /// Set only for recent passes and left at DateTime.MinValue otherwise; SyncFolder checks it
        /// only in recent mode.
        /// </summary>
        public DateTime Cutoff;                  // 直近同期の打ち切り日
        /// <summary>
        /// Walk compares each folder's EntryID with this set and returns before reading either its
        /// mails or its subfolders.
        /// </summary>
        public HashSet<string> Excluded = new(); // 同期対象外のフォルダのEntryID
        /// <summary>
        /// Keys SyncFolder has met so far in this pass, in any mode; only the first copy of a mail
        /// may rewrite its row's location.
        /// </summary>
        public HashSet<string> Met = new();
        public string SentId = "";               // 送信済みフォルダのEntryID
    }

    /// <summary>
    /// Runs one pass and returns its counters; a null log becomes a no-op. A missing account throws
    /// before any transaction starts, while per-folder read errors are only counted and do not stop
    /// the commit.
    /// </summary>
    public static SyncResult Sync(SyncMode mode, Action<string>? log = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new SyncResult();
        var ctx = new Ctx { Mode = mode, Result = result, Log = log ?? (_ => { }) };

        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        using var con = new SqliteConnection("Data Source=" + DbPath);
        con.Open();
        // Runs on every pass; the IF NOT EXISTS clauses leave existing tables and rows untouched
        // on repeat runs.
        CreateSchema(con);
        ctx.Con = con;

        object? app = null, session = null;
        try
        {
            // Outlook is reached through its ProgID, and every later call goes through
            // reflection's InvokeMember on the returned COM objects.
            app = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application")!);
            session = app!.GetType().InvokeMember("GetNamespace",
                System.Reflection.BindingFlags.InvokeMethod, null, app, new object[] { "MAPI" });

            // 同期対象外のフォルダ：削除済み、下書き、迷惑メール。
            foreach (int fType in new[] { OlFolderDeletedItems, OlFolderDrafts, OlFolderJunk })
            {
                // Each lookup has its own try, so a profile lacking one of these folders still
                // excludes the others.
                try
                {
                    var defFolder = session!.GetType().InvokeMember("GetDefaultFolder",
                        System.Reflection.BindingFlags.InvokeMethod, null, session, new object[] { fType })!;
                    ctx.Excluded.Add((string)defFolder.GetType().InvokeMember("EntryID",
                        System.Reflection.BindingFlags.GetProperty, null, defFolder, null)!);
                }
                catch { /* そのOutlookにこのフォルダが無いとき */ }
            }
            // A failure here is silent rather than counted in Errors, so it never blocks
            // DeleteMissing.
            try
            {
                var sentFolder = session!.GetType().InvokeMember("GetDefaultFolder",
                    System.Reflection.BindingFlags.InvokeMethod, null, session, new object[] { OlFolderSentMail })!;
                ctx.SentId = (string)sentFolder.GetType().InvokeMember("EntryID",
                    System.Reflection.BindingFlags.GetProperty, null, sentFolder, null)!;
            }
            catch { }

            // 対象アカウントのストア（Exchangeのメールボックス）を探す
            object? store = null;
            // The session's top-level folders are its stores; the first whose Name equals
            // AccountName under C#'s case-sensitive ordinal string comparison is used.
            foreach (var s in (System.Collections.IEnumerable)session!.GetType().InvokeMember("Folders",
                System.Reflection.BindingFlags.GetProperty, null, session, null)!)
            {
                if ((string)s!.GetType().InvokeMember("Name",
                        System.Reflection.BindingFlags.GetProperty, null, s, null)! == AccountName)
                {
                    store = s; break;
                }
            }
            if (store == null)
                throw new InvalidOperationException("アカウントが見つかりません: " + AccountName);

            // 完全同期のときだけ、見つかったメールを覚えておく（あとでOutlookにないものを消す）
            ctx.Seen = mode == SyncMode.Full ? new HashSet<string>() : null;
            // Example: a recent pass started at 10:00 sets the cutoff to 10:00 the day before, so
            // each folder is read newest-first until the first mail older than that.
            ctx.Cutoff = mode == SyncMode.Recent ? DateTime.Now.AddDays(-1) : DateTime.MinValue;

            // One transaction spans the whole walk and the deletes; if anything throws past Walk's
            // own catches, disposing tx without Commit rolls all of it back.
            using var tx = con.BeginTransaction();
            ctx.Tx = tx;
            foreach (var f in (System.Collections.IEnumerable)store.GetType().InvokeMember("Folders",
                System.Reflection.BindingFlags.GetProperty, null, store, null)!)
                Walk(f!, ctx);

            // Only full passes read every mail in every folder without stopping early, so only
            // they can tell which indexed mails no longer exist.
            if (mode == SyncMode.Full)
                DeleteMissing(ctx);

            tx.Commit();
            // Counted after the commit, so it reports every stored row, including mails indexed by
            // earlier runs.
            result.TotalInDb = CountRows(con);
        }
        finally
        {
            // Runs even when the account search or the walk throws, so the session and application
            // references are released either way.
            if (session != null) Marshal.ReleaseComObject(session);
            if (app != null) Marshal.ReleaseComObject(app);
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        return result;
    }

    /// <summary>フォルダを再帰的に読む。</summary>
    private static void Walk(object folder, Ctx ctx)
    {
        // Set before the first COM call that can fail, so the log line names the folder; it stays
        // empty only if FolderPath itself throws.
        string path = "";
        try
        {
            path = (string)folder.GetType().InvokeMember("FolderPath",
                System.Reflection.BindingFlags.GetProperty, null, folder, null)!;
            string eid = (string)folder.GetType().InvokeMember("EntryID",
                System.Reflection.BindingFlags.GetProperty, null, folder, null)!;
            // This return also skips the recursion below, so subfolders of an excluded folder are
            // never read.
            if (ctx.Excluded.Contains(eid)) return;

            // 項目の種類が0（メール）のフォルダだけ読む
            if (Convert.ToInt32(folder.GetType().InvokeMember("DefaultItemType",
                    System.Reflection.BindingFlags.GetProperty, null, folder, null)) == OlMailItem)
                SyncFolder(folder, ctx);
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside SyncFolder land here too; each raises Errors, which makes
            // DeleteMissing refuse to delete on a full pass.
            ctx.Result.Errors++;
            ctx.Log($"  読み取りスキップ: {path} / {ex.Message}");
        }

        // サブフォルダも再帰（エラーで止めない）
        try
        {
            // Runs in its own try, so a failure while reading this folder's mails still lets its
            // subfolders be read.
            foreach (var sub in (System.Collections.IEnumerable)folder.GetType().InvokeMember("Folders",
                System.Reflection.BindingFlags.GetProperty, null, folder, null)!)
                Walk(sub!, ctx);
        }
        catch (Exception ex)
        {
            ctx.Result.Errors++;
            ctx.Log($"  サブフォルダ読み取りスキップ: {path} / {ex.Message}");
        }
    }

    /// <summary>1つのフォルダのメールを索引へ反映する。</summary>
    private static void SyncFolder(object folder, Ctx ctx)
    {
        // FolderPath and StoreID are read once per folder and compared with each stored row to
        // spot moved mail.
        string path = (string)folder.GetType().InvokeMember("FolderPath",
            System.Reflection.BindingFlags.GetProperty, null, folder, null)!;
        string storeId = (string)folder.GetType().InvokeMember("StoreID",
            System.Reflection.BindingFlags.GetProperty, null, folder, null)!;
        bool isSent = (string)folder.GetType().InvokeMember("EntryID",
            System.Reflection.BindingFlags.GetProperty, null, folder, null)! == ctx.SentId;
        ctx.Result.Folders++;

        // Sorting with true gives newest first; the sent folder sorts by SentOn and all others by
        // ReceivedTime, matching the first choice GetItemDate makes.
        object items = folder.GetType().InvokeMember("Items",
            System.Reflection.BindingFlags.GetProperty, null, folder, null)!;
        // Released in the finally below, so a failure while sorting or reading a mail does not
        // leave the folder's Items object referenced for the rest of the run.
        try
        {
            // ReceivedTimeは新しい順に並べる。直近同期ではCutoff（1日前）より古くなったら、残りは見なくてよい。
            items.GetType().InvokeMember("Sort", System.Reflection.BindingFlags.InvokeMethod, null,
                items, new object[] { isSent ? "[SentOn]" : "[ReceivedTime]", true });
            int scanned = 0, added = 0, updated = 0, skipped = 0;

            foreach (var item in (System.Collections.IEnumerable)items)
            {
                try
                {
                    // Items whose Class is not 43 are passed over without touching any counter or the Seen
                    // set.
                    if ((int)item.GetType().InvokeMember("Class", System.Reflection.BindingFlags.GetProperty, null, item, null)! != 43)
                        continue;

                    DateTime itemDate = GetItemDate(item, isSent);
                    // Because of the newest-first sort, the first item older than the cutoff ends this
                    // folder's loop instead of being skipped alone.
                    if (ctx.Mode == SyncMode.Recent && itemDate < ctx.Cutoff)
                        break;
                    // Counts every mail reaching this point, including the known mail that stops an
                    // incremental pass.
                    scanned++;

                    // Mails without a readable Message-ID are keyed by their EntryID; the EID: prefix
                    // keeps these keys apart from real Message-IDs in the unique message_id column.
                    string msgId = GetMessageId(item);
                    if (string.IsNullOrEmpty(msgId)) msgId = "EID:" + (string)item.GetType()
                        .InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, item, null)!;
                    // Added before the lookup, so both known and new mails count as present for
                    // DeleteMissing.
                    ctx.Seen?.Add(msgId);
                    // False for a later copy of a mail already met in this pass, such as one sent to
                    // oneself that sits in both Sent and Inbox; that copy leaves the row where it is.
                    bool firstCopy = ctx.Met.Add(msgId);

                    // 既に載っているメールは、場所の情報（フォルダ・EntryID・StoreID）が変わっていたら直す
                    using (var findCmd = ctx.Con.CreateCommand())
                    {
                        findCmd.Transaction = ctx.Tx;
                        findCmd.CommandText = "SELECT id, entry_id, store_id, folder FROM mails WHERE message_id = $mid LIMIT 1;";
                        findCmd.Parameters.Add("$mid", SqliteType.Text).Value = msgId;
                        // -1 marks no match, since rowids that SQLite assigns to an INTEGER PRIMARY KEY
                        // start at 1.
                        long existingId = -1;
                        string oldEntryId = "", oldStoreId = "", oldFolder = "";
                        using (var r = findCmd.ExecuteReader())
                        {
                            if (r.Read())
                            {
                                existingId = r.GetInt64(0);
                                oldEntryId = r.GetString(1);
                                oldStoreId = r.GetString(2);
                                oldFolder = r.GetString(3);
                            }
                        }

                        if (existingId >= 0)
                        {
                            // Example: newest-first mails N3 and N2 are new and N1 is indexed; N3 and N2
                            // are added, N1 counts as scanned and skipped, and the loop ends, so older
                            // mail in the folder is not read in this mode.
                            if (ctx.Mode == SyncMode.Incremental)
                            {
                                // 新しい順に見ているので、既に載っているメールに着いたら残りは見ない
                                skipped++;
                                break;
                            }
                            else
                            {
                                string curEid = (string)item.GetType().InvokeMember("EntryID",
                                    System.Reflection.BindingFlags.GetProperty, null, item, null)!;
                                // For the first copy in this pass, any of the three differing means the
                                // mail moved or its store changed; only the location columns are
                                // rewritten, and mails_fts stays as is because it holds none of them.
                                if (firstCopy && (curEid != oldEntryId || storeId != oldStoreId || path != oldFolder))
                                {
                                    ctx.Log($"  更新: {item.GetType().InvokeMember("Subject", System.Reflection.BindingFlags.GetProperty, null, item, null) ?? ""}" +
                                        $" | 旧フォルダ:[{oldFolder}] 新フォルダ:[{path}] | EntryID変更:{curEid != oldEntryId}" +
                                        $" | StoreID変更:{storeId != oldStoreId}");
                                    using var updCmd = ctx.Con.CreateCommand();
                                    updCmd.Transaction = ctx.Tx;
                                    updCmd.CommandText = "UPDATE mails SET entry_id = $eid, store_id = $sid, folder = $folder WHERE id = $id;";
                                    updCmd.Parameters.Add("$eid", SqliteType.Text).Value = curEid;
                                    updCmd.Parameters.Add("$sid", SqliteType.Text).Value = storeId;
                                    updCmd.Parameters.Add("$folder", SqliteType.Text).Value = path;
                                    updCmd.Parameters.Add("$id", SqliteType.Integer).Value = existingId;
                                    updCmd.ExecuteNonQuery();
                                    updated++;
                                }
                                else
                                {
                                    skipped++;
                                }
                            }
                        }
                        else
                        {
                            // Content fields are read only for new mails, so a known mail costs just the
                            // lookup and one EntryID read.
                            string entryId = (string)item.GetType().InvokeMember("EntryID",
                                System.Reflection.BindingFlags.GetProperty, null, item, null)!;
                            string senderName = (string)(item.GetType().InvokeMember("SenderName", System.Reflection.BindingFlags.GetProperty, null, item, null) ?? "");
                            string senderEmail = GetSenderEmail(item);
                            string subject = (string)(item.GetType().InvokeMember("Subject", System.Reflection.BindingFlags.GetProperty, null, item, null) ?? "");
                            string body = GetBodyHead(item);
                            string recipients = GetRecipients(item);

                            using (var insCmd = ctx.Con.CreateCommand())
                            {
                                insCmd.Transaction = ctx.Tx;
                                insCmd.CommandText = @"
                        INSERT OR IGNORE INTO mails
                            (message_id, entry_id, store_id, received, sender, sender_email, subject, body, folder, recipient)
                        VALUES
                            ($mid, $eid, $sid, $recv, $sender, $email, $subj, $body, $folder, $recipient);";
                                insCmd.Parameters.Add("$mid", SqliteType.Text).Value = msgId;
                                insCmd.Parameters.Add("$eid", SqliteType.Text).Value = entryId;
                                insCmd.Parameters.Add("$sid", SqliteType.Text).Value = storeId;
                                // Zero-padded 24-hour text, so string order matches time order and
                                // idx_mails_received can serve range queries.
                                insCmd.Parameters.Add("$recv", SqliteType.Text).Value = itemDate.ToString("yyyy-MM-dd HH:mm:ss");
                                insCmd.Parameters.Add("$sender", SqliteType.Text).Value = senderName;
                                insCmd.Parameters.Add("$email", SqliteType.Text).Value = senderEmail;
                                insCmd.Parameters.Add("$subj", SqliteType.Text).Value = subject;
                                insCmd.Parameters.Add("$body", SqliteType.Text).Value = body;
                                insCmd.Parameters.Add("$folder", SqliteType.Text).Value = path;
                                insCmd.Parameters.Add("$recipient", SqliteType.Text).Value = recipients;
                                insCmd.ExecuteNonQuery();

                                long newId;
                                using (var idCmd = ctx.Con.CreateCommand())
                                {
                                    idCmd.Transaction = ctx.Tx;
                                    // Returns the rowid just inserted on this connection; using it as the
                                    // FTS rowid ties each mails_fts row to its mails row, and
                                    // DeleteMissing deletes both by that shared id.
                                    idCmd.CommandText = "SELECT last_insert_rowid();";
                                    newId = Convert.ToInt64(idCmd.ExecuteScalar());
                                }

                                using var ftsCmd = ctx.Con.CreateCommand();
                                ftsCmd.Transaction = ctx.Tx;
                                ftsCmd.CommandText = @"
                        INSERT INTO mails_fts (rowid, subject, sender, sender_email, body)
                        VALUES ($rid, $subj, $sender, $email, $body);";
                                ftsCmd.Parameters.Add("$rid", SqliteType.Integer).Value = newId;
                                ftsCmd.Parameters.Add("$subj", SqliteType.Text).Value = subject;
                                ftsCmd.Parameters.Add("$sender", SqliteType.Text).Value = senderName;
                                ftsCmd.Parameters.Add("$email", SqliteType.Text).Value = senderEmail;
                                ftsCmd.Parameters.Add("$body", SqliteType.Text).Value = body;
                                ftsCmd.ExecuteNonQuery();
                                added++;
                            }
                        }
                    }
                }
                finally
                {
                    // Each mail is released after its turn, however the turn ends, so a long folder
                    // does not pile up open items.
                    Marshal.ReleaseComObject(item);
                }
            }

            // Per-folder counts join the run totals only after the loop, and a log line appears only
            // for folders where at least one mail was scanned.
            ctx.Result.Scanned += scanned;
            ctx.Result.Added += added;
            ctx.Result.Updated += updated;
            ctx.Result.Skipped += skipped;
            if (scanned > 0)
                ctx.Log($"  {path}  走査 {scanned} / 新規 {added} / 更新 {updated}");
        }
        finally
        {
            Marshal.ReleaseComObject(items);
        }
    }

    /// <summary>送信済みのメールはSentOnを使い、使えないときはReceivedTimeを使う。</summary>
    private static DateTime GetItemDate(object item, bool isSent)
    {
        // A SentOn outside the years 2000 to 2099, say 2150, or one that cannot be read or cast,
        // falls through to ReceivedTime; that read has no guard, so its failure reaches Walk's
        // catch through SyncFolder.
        if (isSent)
        {
            try
            {
                var d = (DateTime)item.GetType().InvokeMember("SentOn",
                    System.Reflection.BindingFlags.GetProperty, null, item, null)!;
                if (d.Year >= 2000 && d.Year < 2100) return d;
            }
            catch { }
        }
        return (DateTime)item.GetType().InvokeMember("ReceivedTime",
            System.Reflection.BindingFlags.GetProperty, null, item, null)!;
    }

    /// <summary>
    /// Any exception from the property read yields an empty string, which SyncFolder then replaces
    /// with an EID: key.
    /// </summary>
    private static string GetMessageId(object item)
    {
        try
        {
            var pa = item.GetType().InvokeMember("PropertyAccessor", System.Reflection.BindingFlags.GetProperty, null, item, null)!;
            return (string)pa.GetType().InvokeMember("GetProperty", System.Reflection.BindingFlags.InvokeMethod, null, pa,
                new object[] { MessageIdProp })! ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// CR and LF are each replaced by a space, so a CRLF line end becomes two spaces; a
    /// 5000-character body is cut to its first 2000 characters and a 300-character one is kept
    /// whole, while an unreadable body gives an empty string.
    /// </summary>
    private static string GetBodyHead(object item)
    {
        string b = "";
        try { b = (string)(item.GetType().InvokeMember("Body", System.Reflection.BindingFlags.GetProperty, null, item, null) ?? ""); }
        catch { }
        b = b.Replace("\r", " ").Replace("\n", " ");
        return b.Length > BodyLimit ? b[..BodyLimit] : b;
    }

    /// <summary>
    /// Tries the property tag first and uses SenderEmailAddress only when that gives null or empty;
    /// if both fail the result is empty rather than an exception.
    /// </summary>
    private static string GetSenderEmail(object item)
    {
        string email = "";
        try
        {
            var pa = item.GetType().InvokeMember("PropertyAccessor", System.Reflection.BindingFlags.GetProperty, null, item, null)!;
            email = (string)(pa.GetType().InvokeMember("GetProperty", System.Reflection.BindingFlags.InvokeMethod, null, pa,
                new object[] { SenderSmtpProp }) ?? "");
        }
        catch { }
        if (string.IsNullOrEmpty(email))
        {
            try
            {
                email = (string)(item.GetType().InvokeMember("SenderEmailAddress",
                    System.Reflection.BindingFlags.GetProperty, null, item, null) ?? "");
            }
            catch { email = ""; }
        }
        return email;
    }

    /// <summary>宛先（To）の名前を先頭3人まで並べ、残りは人数で示す。</summary>
    private static string GetRecipients(object item)
    {
        string to = "";
        try { to = (string)(item.GetType().InvokeMember("To", System.Reflection.BindingFlags.GetProperty, null, item, null) ?? ""); }
        catch { }
        var names = new List<string>();
        // Each semicolon-separated entry loses any part from the first < onward and its
        // surrounding quotes; entries left empty are dropped.
        foreach (var tok in to.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = tok.Trim();
            int ab = t.IndexOf('<');
            if (ab >= 0) t = t[..ab].Trim();
            t = t.Trim('"').Trim();
            if (t.Length > 0) names.Add(t);
        }
        if (names.Count == 0) return "";
        // Example: To of P <p>; "Q"; R; S yields the names P, Q, R and S, so head is P、Q、R and
        // rest is 1, giving P、Q、R ほか1人; with two names rest is negative and only the head is
        // returned.
        var head = string.Join("、", names.GetRange(0, Math.Min(3, names.Count)));
        int rest = names.Count - 3;
        return rest > 0 ? $"{head} ほか{rest}人" : head;
    }

    /// <summary>
    /// Sets up WAL mode, the mails table, an index on received and a separate FTS5 table whose
    /// rowids mirror mails.id; no trigger links the two, so the inserts in SyncFolder and the
    /// deletes in DeleteMissing keep them in step.
    /// </summary>
    public static void CreateSchema(SqliteConnection con)
    {
        // WALモードで、他の処理が同時に読んでいる間も同期できるようにする
        using (var pragma = con.CreateCommand())
        {
            pragma.CommandText = "PRAGMA journal_mode=WAL;";
            pragma.ExecuteNonQuery();
        }

        using var cmd = con.CreateCommand();
        // mails_fts holds its own copy of the four searched columns; the trigram tokenizer matches
        // any substring of three or more characters, so Japanese text needs no word splitting.
        cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS mails (
                    id           INTEGER PRIMARY KEY,
                    message_id   TEXT NOT NULL UNIQUE,
                    entry_id     TEXT NOT NULL,
                    store_id     TEXT NOT NULL,
                    received     TEXT NOT NULL,
                    sender       TEXT,
                    sender_email TEXT,
                    subject      TEXT,
                    body         TEXT,
                    folder       TEXT,
                    recipient    TEXT
                );
                CREATE INDEX IF NOT EXISTS idx_mails_received ON mails(received);
                CREATE VIRTUAL TABLE IF NOT EXISTS mails_fts USING fts5(
                    subject, sender, sender_email, body,
                    tokenize = 'trigram'
                );";
        cmd.ExecuteNonQuery();
    }

    private static long CountRows(SqliteConnection con)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM mails;";
        // SQLite returns COUNT(*) as a 64-bit integer, which is why the result is cast to long.
        return (long)cmd.ExecuteScalar()!;
    }

    private static void DeleteMissing(Ctx ctx)
    {
        // Deletes run only when the walk reported no errors and found at least one mail, so a
        // failed or empty read never empties the index; either skip reason sets DeleteSkipped.
        if (ctx.Result.Errors > 0 || ctx.Seen == null || ctx.Seen.Count == 0)
        {
            // 読み取りが途中でエラーになったときは、何を削除扱いしていいかわからないので削除は行わない。
            ctx.Result.DeleteSkipped = true;
            ctx.Log("読み取りエラーがあったため、削除の反映は行いませんでした。");
            return;
        }

        // All ids are collected and the reader is disposed before any delete runs.
        var toRemove = new List<long>();
        using (var cmd = ctx.Con.CreateCommand())
        {
            cmd.Transaction = ctx.Tx;
            cmd.CommandText = "SELECT id, message_id FROM mails;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (!ctx.Seen.Contains(r.GetString(1)))
                    toRemove.Add(r.GetInt64(0));
        }

        // Both delete commands are built once and reused with a new parameter value for each id;
        // the FTS row and the mail row share that id, so each pair is removed together inside the
        // pass's transaction.
        using var delFts = ctx.Con.CreateCommand();
        delFts.Transaction = ctx.Tx;
        delFts.CommandText = "DELETE FROM mails_fts WHERE rowid = $id;";
        var pFts = delFts.Parameters.Add("$id", SqliteType.Integer);

        using var delMail = ctx.Con.CreateCommand();
        delMail.Transaction = ctx.Tx;
        delMail.CommandText = "DELETE FROM mails WHERE id = $id;";
        var pMail = delMail.Parameters.Add("$id", SqliteType.Integer);

        foreach (var id in toRemove)
        {
            pFts.Value = id; delFts.ExecuteNonQuery();
            pMail.Value = id; delMail.ExecuteNonQuery();
        }

        // Reports the number of rows removed, which is zero when every indexed mail was seen in
        // this pass.
        ctx.Result.Deleted = toRemove.Count;
        if (toRemove.Count > 0)
            ctx.Log($"Outlookにないメールを削除: {toRemove.Count} 件");
    }
}
