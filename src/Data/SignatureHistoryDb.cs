/*
 * Keeps a per-account log of signing events in a local SQLite file and answers the history and
 * count queries a dashboard needs. The constructor picks the file, then EnsureDatabase creates the
 * table and indexes and adds the record_key column to older files, all before any other call can
 * run. Every public method opens its own short-lived connection and wraps any failure in an
 * InvalidOperationException with one fixed message. RecordReceipt and RestoreReceipts turn
 * receipts into rows through AddSignature, where a hashed receipt key makes a repeated receipt
 * overwrite its earlier row instead of adding another.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using DesktopPdfSigner.DTO;
using DesktopPdfSigner.Infrastructure;

namespace DesktopPdfSigner.Data
{
    /// <summary>
    /// İmzalama geçmişini yerel SQLite veritabanında yönetir.
    /// </summary>
    public class SignatureHistoryDb
    {
        /// <summary>
        /// Built once from _dbPath; it also sets a default command timeout of 5 seconds for every
        /// connection opened here.
        /// </summary>
        private readonly string _connectionString;
        private readonly string _dbPath;

        /// <summary>
        /// Both arguments are optional. With no directory, the file goes under the user's local
        /// application data folder, and with a blank scope all accounts share history.db. A
        /// non-blank scope is cut to its first 24 characters, so scope "abc" gives history-abc.db,
        /// and two scopes that agree on their first 24 characters share one file.
        /// </summary>
        public SignatureHistoryDb(string accountScope = null, string directory = null)
        {
            string dir = directory
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelriTia");

            // The folder has to exist before opening, because SQLite creates a missing database
            // file but not its parent directories.
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            _dbPath = Path.Combine(dir, string.IsNullOrWhiteSpace(accountScope)
                ? "history.db"
                : "history-" + accountScope.Substring(0, Math.Min(24, accountScope.Length)) + ".db");
            _connectionString = $"Data Source={_dbPath};Version=3;Default Timeout=5;";

            // Schema setup runs inside the constructor, so constructing fails with the wrapped
            // exception when the file cannot be created or opened.
            EnsureDatabase();
        }

        /// <summary>
        /// Safe to repeat on an existing file: every statement is guarded by IF NOT EXISTS or by
        /// the column check, so existing rows are left untouched.
        /// </summary>
        private void EnsureDatabase()
        {
            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();

                    // The signed_at and status defaults apply only to inserts that omit those
                    // columns; AddSignature always supplies both.
                    const string sql = @"
                        CREATE TABLE IF NOT EXISTS signature_history (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            form_id INTEGER NOT NULL,
                            rapor_code TEXT,
                            file_name TEXT,
                            project_name TEXT,
                            company_name TEXT,
                            signed_at DATETIME DEFAULT CURRENT_TIMESTAMP,
                            status TEXT DEFAULT 'success',
                            user_id INTEGER
                        );

                        CREATE INDEX IF NOT EXISTS idx_signed_at ON signature_history(signed_at);
                        CREATE INDEX IF NOT EXISTS idx_user_id ON signature_history(user_id);
                    ";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    bool hasKey = false;
                    using (var cmd = new SQLiteCommand("PRAGMA table_info(signature_history)", conn))
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read()) if (reader.GetString(1) == "record_key") hasKey = true;
                    // ADD COLUMN leaves existing rows with a NULL record_key. The unique index
                    // below tolerates that, because SQLite treats NULLs as distinct.
                    if (!hasKey)
                    {
                        using (var cmd = new SQLiteCommand("ALTER TABLE signature_history ADD COLUMN record_key TEXT", conn))
                            cmd.ExecuteNonQuery();
                    }
                    // This index can only be created after the column exists. It is what lets
                    // INSERT OR REPLACE in AddSignature find and overwrite a row with the same
                    // key.
                    using (var cmd = new SQLiteCommand("CREATE UNIQUE INDEX IF NOT EXISTS idx_record_key ON signature_history(record_key)", conn))
                        cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // The underlying error stays available as InnerException; callers see the same
                // message for every database failure.
                throw new InvalidOperationException("İmza geçmişi veritabanına erişilemedi. Güncel kurulum ve yazma izinlerini kontrol edin.", ex);
            }
        }

        /// <summary>
        /// Inserts one row, or replaces the row whose record_key equals item.RecordKey. A replace
        /// deletes the old row and inserts a new one, so the row gets a fresh id. A null RecordKey
        /// is stored as NULL and never conflicts, so such items always add a new row.
        /// </summary>
        public void AddSignature(SignatureHistoryItem item)
        {
            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();

                    const string sql = @"
                        INSERT OR REPLACE INTO signature_history
                        (form_id, rapor_code, file_name, project_name, company_name, signed_at, status, user_id, record_key)
                        VALUES
                        (@form_id, @rapor_code, @file_name, @project_name, @company_name, @signed_at, @status, @user_id, @record_key)
                    ";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@record_key", (object)item.RecordKey ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@form_id", item.FormId);
                        // Null text fields are stored as empty strings rather than NULL, and a
                        // null Status becomes 'success'.
                        cmd.Parameters.AddWithValue("@rapor_code", item.RaporCode ?? "");
                        cmd.Parameters.AddWithValue("@file_name", item.FileName ?? "");
                        cmd.Parameters.AddWithValue("@project_name", item.ProjectName ?? "");
                        cmd.Parameters.AddWithValue("@company_name", item.CompanyName ?? "");
                        // Bound exactly as given; RecordReceipt substitutes the current time when
                        // a receipt carries none.
                        cmd.Parameters.AddWithValue("@signed_at", item.SignedAt);
                        cmd.Parameters.AddWithValue("@status", item.Status ?? "success");
                        cmd.Parameters.AddWithValue("@user_id", item.UserId);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("İmza geçmişi veritabanına erişilemedi. Güncel kurulum ve yazma izinlerini kontrol edin.", ex);
            }
        }

        public List<SignatureHistoryItem> GetHistory(int limit = 100, int userId = 0)
        {
            var items = new List<SignatureHistoryItem>();

            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();

                    const string sql = @"
                        SELECT id, form_id, rapor_code, file_name, project_name, company_name, signed_at, status, user_id
                        FROM signature_history
                        WHERE (@user_id = 0 OR user_id = @user_id)
                        ORDER BY signed_at DESC
                        LIMIT @limit
                    ";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@limit", limit);
                        cmd.Parameters.AddWithValue("@user_id", userId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // NULL columns map to the same defaults AddSignature writes. The
                                // exception is a NULL signed_at, which becomes the time of reading
                                // rather than any stored time.
                                items.Add(new SignatureHistoryItem
                                {
                                    Id = reader.GetInt32(0),
                                    FormId = reader.GetInt32(1),
                                    RaporCode = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                    FileName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                                    ProjectName = reader.IsDBNull(4) ? "" : reader.GetString(4),
                                    CompanyName = reader.IsDBNull(5) ? "" : reader.GetString(5),
                                    SignedAt = reader.IsDBNull(6) ? DateTime.Now : reader.GetDateTime(6),
                                    Status = reader.IsDBNull(7) ? "success" : reader.GetString(7),
                                    UserId = reader.IsDBNull(8) ? 0 : reader.GetInt32(8)
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("İmza geçmişi veritabanına erişilemedi. Güncel kurulum ve yazma izinlerini kontrol edin.", ex);
            }

            return items;
        }

        /// <summary>
        /// Runs three COUNT queries on one connection: all time, today and this month. Only
        /// 'success' and 'pending_notification' rows count, so receipts still at 'pending_upload'
        /// are left out. userId 0 again means all users.
        /// </summary>
        public DashboardStats GetStats(int userId = 0)
        {
            var stats = new DashboardStats();

            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();

                    const string countSql = @"
                        SELECT COUNT(*) FROM signature_history
                        WHERE status IN ('success','pending_notification') AND (@user_id = 0 OR user_id = @user_id)
                    ";
                    using (var cmd = new SQLiteCommand(countSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@user_id", userId);
                        stats.TotalSignatures = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    // date('now','localtime') gives today's local calendar date, which is compared
                    // with the date part of signed_at.
                    const string todaySql = @"
                        SELECT COUNT(*) FROM signature_history
                        WHERE status IN ('success','pending_notification')
                        AND date(signed_at) = date('now', 'localtime')
                        AND (@user_id = 0 OR user_id = @user_id)
                    ";
                    using (var cmd = new SQLiteCommand(todaySql, conn))
                    {
                        cmd.Parameters.AddWithValue("@user_id", userId);
                        stats.TodayCount = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    // Keeps rows whose 'YYYY-MM' string equals the current local year and month.
                    const string monthSql = @"
                        SELECT COUNT(*) FROM signature_history
                        WHERE status IN ('success','pending_notification')
                        AND strftime('%Y-%m', signed_at) = strftime('%Y-%m', 'now', 'localtime')
                        AND (@user_id = 0 OR user_id = @user_id)
                    ";
                    using (var cmd = new SQLiteCommand(monthSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@user_id", userId);
                        stats.MonthCount = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("İmza geçmişi veritabanına erişilemedi. Güncel kurulum ve yazma izinlerini kontrol edin.", ex);
            }

            return stats;
        }

        /// <summary>
        /// Returns one entry per calendar month that has counted signatures, oldest first. Months
        /// with no signatures are absent rather than zero, so callers must fill any gaps
        /// themselves.
        /// </summary>
        public List<MonthlyData> GetMonthlyData(int months = 12, int userId = 0)
        {
            var data = new List<MonthlyData>();

            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();

                    // The cutoff is built by string concatenation in SQL: months = 12 gives
                    // date('now', '-12 months'), the date one year before today. Unlike GetStats,
                    // this 'now' has no 'localtime'. Rows are grouped by the year-month string,
                    // and year and month are selected as integers parsed from signed_at.
                    const string sql = @"
                        SELECT
                            CAST(strftime('%Y', signed_at) AS INTEGER) as year,
                            CAST(strftime('%m', signed_at) AS INTEGER) as month,
                            COUNT(*) as count
                        FROM signature_history
                        WHERE status IN ('success','pending_notification')
                        AND signed_at >= date('now', '-' || @months || ' months')
                        AND (@user_id = 0 OR user_id = @user_id)
                        GROUP BY strftime('%Y-%m', signed_at)
                        ORDER BY year, month
                    ";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@months", months);
                        cmd.Parameters.AddWithValue("@user_id", userId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                data.Add(new MonthlyData
                                {
                                    Year = reader.GetInt32(0),
                                    Month = reader.GetInt32(1),
                                    Count = reader.GetInt32(2)
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("İmza geçmişi veritabanına erişilemedi. Güncel kurulum ve yazma izinlerini kontrol edin.", ex);
            }

            return data;
        }

        /// <summary>
        /// Converts one receipt into a history row. A receipt with no report, from a different
        /// scope, or for which SigningPaths.Owns returns false is skipped without error.
        /// </summary>
        public void RecordReceipt(ReportReceipt receipt)
        {
            var report = receipt.Report;
            if (report == null || receipt.Scope != SigningPaths.Scope || !SigningPaths.Owns(report))
                return;
            // The key hashes scope and identity joined by '|', so recording the same receipt again
            // targets the same row. Status follows the receipt's progress: Notified gives
            // 'success', otherwise Uploaded gives 'pending_notification', otherwise
            // 'pending_upload'. FileName falls back from RaporAdi to FormAdi to "Rapor " plus
            // FormId, for example "Rapor 42".
            AddSignature(new SignatureHistoryItem
            {
                RecordKey = SigningPaths.Hash(receipt.Scope + "|" + receipt.Identity),
                FormId = report.FormId,
                RaporCode = report.RaporCode,
                FileName = report.RaporAdi ?? report.FormAdi ?? "Rapor " + report.FormId,
                ProjectName = report.ProjeAdi,
                CompanyName = report.FirmaUnvan,
                UserId = report.UserId,
                SignedAt = receipt.SignedAt == default(DateTime) ? DateTime.Now : receipt.SignedAt,
                Status = receipt.Notified ? "success" : receipt.Uploaded ? "pending_notification" : "pending_upload"
            });
        }

        /// <summary>
        /// Replays every receipt the store returns. Through the record key, repeated runs update
        /// existing rows instead of duplicating them.
        /// </summary>
        public void RestoreReceipts(ReceiptStore store)
        {
            foreach (var receipt in store.History())
                RecordReceipt(receipt);
        }

        public string GetDatabasePath() => _dbPath;
    }
}
