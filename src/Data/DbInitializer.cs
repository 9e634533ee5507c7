namespace CybeZa.WPF.Data;

/// <summary>
/// Şema + seed bootstrap'i. products tablosu yoksa gömülü schema.postgres.sql çalıştırılır,
/// eksik tablo/kolonlar eklenir ve boş veritabanına demo verisi yazılır.
/// </summary>
public static class DbInitializer
{
    public static void Initialize(string connectionString, bool seedIfEmpty = true, bool repairOrphans = true)
    {
        // This must be set before EnsureSchemaUpgrades, because MigrateLegacyPermissions reads
        // DbConfig.ConnectionString to build its PermissionService contexts.
        DbConfig.ConnectionString = connectionString;

        // This connection is used only for DDL and the migrations, and it is disposed before
        // seeding, which opens its own EF context.
        using (var conn = new Npgsql.NpgsqlConnection(connectionString))
        {
            conn.Open();

            // A missing products table is taken to mean a fresh database, so the whole schema
            // script runs only then. A database that has products but lacks other tables relies on
            // the upgrade step below.
            if (!TableExists(conn, "products"))
            {
                using var cmd = conn.CreateCommand();
                // The entire script is sent as one command text, so it may hold many statements.
                // ReadEmbeddedSql throws if no resource name ends with this file name.
                cmd.CommandText = ReadEmbeddedSql("schema.postgres.sql");
                cmd.ExecuteNonQuery();
            }

            // This runs on every start, for fresh and old databases alike. It is safe to repeat
            // because each helper checks for existence or uses IF NOT EXISTS.
            EnsureSchemaUpgrades(conn, repairOrphans);
        }

        // Ürün tablosu boşsa demo verisi eklenir.
        if (seedIfEmpty)
            EnsureSeeded(connectionString);

        // Barkodsuz ürünlere barkod atanır; products.barcode kolonu yoksa bu adım atlanır.
        if (repairOrphans && HasProductsBarcodeColumn(connectionString))
            new Services.Data.ProductService(() => new EczaDbContext(connectionString))
                .EnsureMissingBarcodes();
    }

    /// <summary>
    /// Opens a separate short-lived connection, because the upgrade connection above is already
    /// disposed by the time this is called.
    /// </summary>
    private static bool HasProductsBarcodeColumn(string connectionString)
    {
        using var conn = new Npgsql.NpgsqlConnection(connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT 1 FROM information_schema.columns
            WHERE table_schema = 'public' AND table_name = 'products' AND column_name = 'barcode'
            """;
        // ExecuteScalar yields null when the query returns no row, so any returned row means the
        // column exists.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>Ürün tablosu boşsa demo verisiyle doldurur.</summary>
    public static void EnsureSeeded(string connectionString)
    {
        // The context is disposed when this method returns, after Seed has saved.
        using var ctx = new EczaDbContext(connectionString);
        // Seeding happens only when the table has zero rows; a single existing product skips the
        // whole demo set.
        if (!ctx.Products.Any())
            Seed(ctx);
    }

    /// <summary>
    /// Eski kurulumlardan gelen veritabanlarına sonradan eklenen tabloları/kolonları ekler.
    /// Her adım idempotent (TableExists/EnsureColumn yoklaması ya da "IF NOT EXISTS").
    /// </summary>
    private static void EnsureSchemaUpgrades(Npgsql.NpgsqlConnection conn, bool repairOrphans = true)
    {
        // IF NOT EXISTS leaves an older users table untouched, so the EnsureColumn calls that
        // follow add any columns it lacks.
        EnsureTable(conn, """
            CREATE TABLE IF NOT EXISTS users (
                id              INTEGER GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                old_id          TEXT,
                username        TEXT    UNIQUE,
                password        TEXT,
                fullname        TEXT,
                perm_products   INTEGER DEFAULT 0,
                perm_categories INTEGER DEFAULT 0,
                perm_transactions INTEGER DEFAULT 0,
                perm_users      INTEGER DEFAULT 0,
                perm_settings   INTEGER DEFAULT 0,
                status          TEXT    DEFAULT '',
                created_at      TEXT    DEFAULT (to_char(now(), 'YYYY-MM-DD HH24:MI:SS')),
                updated_at      TEXT    DEFAULT (to_char(now(), 'YYYY-MM-DD HH24:MI:SS')),
                name            TEXT,
                pin_hash        TEXT,
                pin_salt        TEXT,
                role            TEXT,
                is_active       INTEGER DEFAULT 1
            );
            """);
        // Each call is a no-op when the users table is absent or the column already exists.
        EnsureColumn(conn, "users", "name", "name TEXT");
        EnsureColumn(conn, "users", "pin_hash", "pin_hash TEXT");
        EnsureColumn(conn, "users", "pin_salt", "pin_salt TEXT");
        EnsureColumn(conn, "users", "role", "role TEXT");
        EnsureColumn(conn, "users", "is_active", "is_active INTEGER DEFAULT 1");

        // Rol izin bayrakları.
        EnsureColumn(conn, "users", "can_view_reports", "can_view_reports INTEGER NOT NULL DEFAULT 0");
        // These flags, like the one above, are NOT NULL DEFAULT 0, so rows that already exist
        // receive 0, meaning not allowed, when the column is added.
        EnsureColumn(conn, "users", "can_change_price", "can_change_price INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(conn, "users", "can_discount", "can_discount INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(conn, "users", "can_delete_records", "can_delete_records INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(conn, "users", "can_refund", "can_refund INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(conn, "users", "can_manage_settings", "can_manage_settings INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(conn, "users", "can_manage_users", "can_manage_users INTEGER NOT NULL DEFAULT 0");

        // Detaylı yetki kodları ve değişiklik kaydı.
        EnsureTable(conn, """
            CREATE TABLE IF NOT EXISTS user_permissions (
                user_id INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                code    TEXT    NOT NULL,
                allowed INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (user_id, code)
            );
            """);
        // target_user_id has no foreign key, so audit rows are kept even if the user row is later
        // deleted.
        EnsureTable(conn, """
            CREATE TABLE IF NOT EXISTS permission_audit (
                id              INTEGER GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                target_user_id  INTEGER NOT NULL,
                code            TEXT    NOT NULL,
                old_value       TEXT,
                new_value       TEXT,
                changed_by      TEXT    NOT NULL,
                created_at      TEXT    NOT NULL
            );
            """);

        // Kullanıcı bazında iskonto üst limitleri; var olan kolonlar double precision'a çekilir.
        EnsureColumn(conn, "users", "max_discount_pct", "max_discount_pct DOUBLE PRECISION");
        EnsureColumn(conn, "users", "max_discount_amount", "max_discount_amount DOUBLE PRECISION");
        // Columns just added above are already double precision, so this only changes a
        // pre-existing column of another type, such as integer.
        EnsureColumnType(conn, "users", "max_discount_pct", "double precision");
        EnsureColumnType(conn, "users", "max_discount_amount", "double precision");

        // Must run after user_permissions and the can_*, role and is_active columns exist, because
        // it reads all of them.
        MigrateLegacyPermissions(conn);

        // EnsureColumn skips silently when invoices does not exist, so these lines are harmless on
        // a database without that table.
        EnsureColumn(conn, "invoices", "created_by", "created_by TEXT");
        EnsureColumn(conn, "invoices", "payment2_type", "payment2_type TEXT");
        EnsureColumn(conn, "invoices", "payment2_amount", "payment2_amount DOUBLE PRECISION");
        EnsureColumn(conn, "customer_ledger", "created_by", "created_by TEXT");
        EnsureColumn(conn, "stock_movements", "created_by", "created_by TEXT");

        // Bireysel/Kurumsal müşteri ayrımı; mevcut satırlar Bireysel'e düşer.
        EnsureColumn(conn, "customers", "customer_type", "customer_type TEXT NOT NULL DEFAULT 'Bireysel'");
        // A self-reference: a customer row can point at another customer as its parent.
        EnsureColumn(conn, "customers", "parent_customer_id", "parent_customer_id INTEGER REFERENCES customers(id)");
        EnsureColumn(conn, "customers", "contact_title", "contact_title TEXT");
        EnsureColumn(conn, "companies", "notes", "notes TEXT");

        // İade faturası ve kalemlerinin asıl satışa bağlantısı.
        EnsureColumn(conn, "invoices", "ref_invoice_id", "ref_invoice_id INTEGER REFERENCES invoices(id)");
        EnsureColumn(conn, "invoice_items", "ref_item_id", "ref_item_id INTEGER REFERENCES invoice_items(id)");
        EnsureColumn(conn, "invoice_items", "discount", "discount DOUBLE PRECISION DEFAULT 0");

        // Ledger columns are added one by one, so databases at any earlier stage catch up to the
        // same shape.
        EnsureColumn(conn, "customer_ledger", "entry_kind", "entry_kind TEXT");
        EnsureColumn(conn, "invoices", "cancelled_at", "cancelled_at TEXT");
        EnsureColumn(conn, "invoices", "cancelled_by", "cancelled_by TEXT");
        EnsureColumn(conn, "customer_ledger", "receipt_no", "receipt_no TEXT");
        EnsureColumn(conn, "customer_ledger", "cancelled_at", "cancelled_at TEXT");
        EnsureColumn(conn, "customer_ledger", "cancelled_by", "cancelled_by TEXT");

        // Makbuz numaraları tekil.
        if (TableExists(conn, "customer_ledger"))
        {
            // This partial index enforces uniqueness only on non-null receipt_no values, so any
            // number of ledger rows may have no receipt number.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS uq_customer_ledger_receipt_no\r\n" +
                "ON customer_ledger(receipt_no) WHERE receipt_no IS NOT NULL";
            cmd.ExecuteNonQuery();
        }

        // Runs without a TableExists check, so the customers table and its parent_customer_id
        // column must exist by this point.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_customers_parent ON customers(parent_customer_id);";
            cmd.ExecuteNonQuery();
        }

        // EnsureIndex skips the statement when the table is missing, unlike the customers index
        // above.
        EnsureIndex(conn, "invoices", "CREATE INDEX IF NOT EXISTS idx_invoices_ref_invoice ON invoices(ref_invoice_id);");
        EnsureIndex(conn, "invoice_items", "CREATE INDEX IF NOT EXISTS idx_invoice_items_ref_item ON invoice_items(ref_item_id);");

        // The table and its index are sent as one command of two statements. The self-referencing
        // parent_id allows nested categories.
        EnsureTable(conn, """
            CREATE TABLE IF NOT EXISTS categories (
                id              INTEGER GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                old_id          TEXT,
                name            TEXT    NOT NULL,
                description     TEXT,
                parent_id       INTEGER REFERENCES categories(id),
                sort_order      INTEGER DEFAULT 0,
                is_active       INTEGER DEFAULT 1,
                created_at      TEXT    DEFAULT (to_char(now(), 'YYYY-MM-DD HH24:MI:SS'))
            );
            CREATE INDEX IF NOT EXISTS idx_categories_parent ON categories(parent_id);
            """);
        // NOT NULL DEFAULT 1 makes existing categories visible at the point of sale when the
        // column is added.
        EnsureColumn(conn, "categories", "pos_visible", "pos_visible INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(conn, "categories", "pos_order", "pos_order INTEGER");

        // Existing products likewise default to visible and not favorite.
        EnsureColumn(conn, "products", "pos_visible", "pos_visible INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(conn, "products", "image_path", "image_path TEXT");
        EnsureColumn(conn, "products", "is_favorite", "is_favorite INTEGER NOT NULL DEFAULT 0");

        // Günlük gider defteri.
        EnsureTable(conn, """
            CREATE TABLE IF NOT EXISTS expenses (
                id INTEGER GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                expense_date TEXT NOT NULL,
                category TEXT NOT NULL DEFAULT 'Diğer',
                amount DOUBLE PRECISION NOT NULL,
                note TEXT,
                created_at TEXT DEFAULT (to_char(now(), 'YYYY-MM-DD HH24:MI:SS'))
            );
            CREATE INDEX IF NOT EXISTS idx_expenses_date ON expenses(expense_date);
            """);
        // Added separately so expenses tables created before this column gain it.
        EnsureColumn(conn, "expenses", "created_by", "created_by TEXT");

        // Bekleyen istek listesi; product_id boş olabilir.
        EnsureTable(conn, """
            CREATE TABLE IF NOT EXISTS needs_list (
                id INTEGER GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                product_id INTEGER REFERENCES products(id),
                title TEXT NOT NULL,
                note TEXT,
                is_done INTEGER NOT NULL DEFAULT 0,
                created_at TEXT DEFAULT (to_char(now(), 'YYYY-MM-DD HH24:MI:SS')),
                done_at TEXT
            );
            """);

        // Yapılacaklar; due_date YYYY-MM-DD metni.
        EnsureTable(conn, """
            CREATE TABLE IF NOT EXISTS todo_tasks (
                id INTEGER GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                title TEXT NOT NULL,
                note TEXT,
                due_date TEXT,
                is_done INTEGER NOT NULL DEFAULT 0,
                created_at TEXT DEFAULT (to_char(now(), 'YYYY-MM-DD HH24:MI:SS')),
                done_at TEXT
            );
            CREATE INDEX IF NOT EXISTS idx_todo_due ON todo_tasks(due_date);
            """);

        // Satınalma faturaları; tekrarlı veri varsa tekil indeks atlanır.
        EnsureTable(conn, """
            CREATE TABLE IF NOT EXISTS purchase_invoices (
                id INTEGER GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                doc_type TEXT NOT NULL DEFAULT 'purchase',
                supplier_id INTEGER REFERENCES companies(id),
                invoice_no TEXT,
                invoice_date TEXT NOT NULL,
                total DOUBLE PRECISION NOT NULL DEFAULT 0,
                notes TEXT,
                created_at TEXT DEFAULT (to_char(now(), 'YYYY-MM-DD HH24:MI:SS'))
            );
            CREATE TABLE IF NOT EXISTS purchase_items (
                id INTEGER GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                purchase_id INTEGER NOT NULL REFERENCES purchase_invoices(id),
                product_id INTEGER NOT NULL REFERENCES products(id),
                quantity INTEGER NOT NULL,
                unit_cost DOUBLE PRECISION NOT NULL,
                total DOUBLE PRECISION NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_purchase_date ON purchase_invoices(invoice_date);
            """);
        // The unique index below can only be created once duplicate supplier and invoice-number
        // pairs are gone.
        EnsureColumn(conn, "purchase_invoices", "created_by", "created_by TEXT");
        // The index is partial: only purchase documents with both a supplier and an invoice number
        // must be unique, so rows missing either value are never rejected.
        EnsurePartialUniqueIndexBestEffort(conn, "purchase_invoices", """
            CREATE UNIQUE INDEX IF NOT EXISTS ux_purchase_supplier_invoice
                ON purchase_invoices(supplier_id, invoice_no)
                WHERE doc_type = 'purchase' AND supplier_id IS NOT NULL AND invoice_no IS NOT NULL;
            """);

        // The UNIQUE on product_id allows at most one row per product.
        EnsureTable(conn, """
            CREATE TABLE IF NOT EXISTS market_products (
                id INTEGER GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                product_id INTEGER NOT NULL UNIQUE REFERENCES products(id),
                pushed_at TEXT NOT NULL DEFAULT (to_char(now(), 'YYYY-MM-DD HH24:MI:SS')),
                last_price DOUBLE PRECISION NOT NULL DEFAULT 0,
                last_stock INTEGER NOT NULL DEFAULT 0
            );
            """);

        // Tek satırlık (id = 1) sunucu yaşam sinyali.
        EnsureTable(conn, """
            CREATE TABLE IF NOT EXISTS host_presence (
                id          INTEGER PRIMARY KEY CHECK (id = 1),
                beat_at     TIMESTAMPTZ NOT NULL DEFAULT now(),
                app_version TEXT
            );
            """);

        // Runs last, in its own transaction, once every table above is in place.
        if (repairOrphans)
            RepairOrphanMovementTypes(conn);
    }

    /// <summary>
    /// Var olan kolonun tipi hedef tipten farklıysa ALTER COLUMN ... TYPE ile çevirir.
    /// Tablo ya da kolon yoksa dokunulmaz (kolonu eklemek EnsureColumn'ın işi).
    /// </summary>
    private static void EnsureColumnType(Npgsql.NpgsqlConnection conn, string table, string column, string targetType)
    {
        // Both the table and the column must exist; otherwise nothing changes.
        if (!TableExists(conn, table)) return;

        using var q = conn.CreateCommand();
        q.CommandText = """
            SELECT data_type FROM information_schema.columns
            WHERE table_schema = 'public' AND table_name = @t AND column_name = @c
            """;
        q.Parameters.AddWithValue("t", table);
        q.Parameters.AddWithValue("c", column);
        // A null result means the column is missing, so the method returns without altering
        // anything.
        if (q.ExecuteScalar() is not string current) return;
        // information_schema reports type names such as "double precision", which are compared
        // here case-insensitively with the requested name.
        if (string.Equals(current, targetType, StringComparison.OrdinalIgnoreCase)) return;

        using var alt = conn.CreateCommand();
        // The identifiers are interpolated, not parameterized, so callers pass only fixed names.
        // Without a USING clause PostgreSQL converts each value with its assignment cast, so an
        // integer 10 becomes 10.0.
        alt.CommandText = $"ALTER TABLE {table} ALTER COLUMN {column} TYPE {targetType}";
        alt.ExecuteNonQuery();
    }

    /// <summary>Tablo varsa verilen CREATE INDEX deyimini çalıştırır.</summary>
    private static void EnsureIndex(Npgsql.NpgsqlConnection conn, string table, string createIndexSql)
    {
        // Guarding on the table lets older databases without it pass without an error.
        if (!TableExists(conn, table)) return;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = createIndexSql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// No existence check is made; the SQL must guard itself with IF NOT EXISTS and may contain
    /// several statements.
    /// </summary>
    private static void EnsureTable(Npgsql.NpgsqlConnection conn, string createSql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = createSql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Bir UNIQUE INDEX uygulanamazsa (mevcut veri zaten ihlal ediyor — 23505) sessizce
    /// atla; kurulumun geri kalanını engellemek istemiyoruz. Idempotent — zaten
    /// mevcut bir index'te "IF NOT EXISTS" no-op'tur.
    /// </summary>
    private static void EnsurePartialUniqueIndexBestEffort(Npgsql.NpgsqlConnection conn, string table, string createIndexSql)
    {
        // Skips the index entirely when the table is absent.
        if (!TableExists(conn, table)) return;

        try
        {
            // Building a unique index over duplicate rows fails with unique_violation (23505).
            // Only that SqlState is caught; any other PostgresException propagates and stops the
            // upgrade.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = createIndexSql;
            cmd.ExecuteNonQuery();
        }
        catch (Npgsql.PostgresException ex) when (ex.SqlState == "23505")
        {
            // mevcut tekrarlanan veri — bkz. yukarıdaki açıklama
        }
    }

    /// <summary>
    /// Only the public schema is checked, so a same-named table in another schema counts as absent.
    /// </summary>
    private static bool TableExists(Npgsql.NpgsqlConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM information_schema.tables WHERE table_schema = 'public' AND table_name = @t";
        cmd.Parameters.AddWithValue("t", table);
        // Any returned row means the table exists; no row yields null.
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// ddl is the full column definition, name included, so a type, default, NOT NULL or REFERENCES
    /// clause can go with it.
    /// </summary>
    private static void EnsureColumn(Npgsql.NpgsqlConnection conn, string table, string column, string ddl)
    {
        if (!TableExists(conn, table)) return;

        using (var q = conn.CreateCommand())
        {
            q.CommandText = """
                SELECT 1 FROM information_schema.columns
                WHERE table_schema = 'public' AND table_name = @t AND column_name = @c
                """;
            q.Parameters.AddWithValue("t", table);
            q.Parameters.AddWithValue("c", column);
            // Returning here avoids issuing an ALTER TABLE for a column that is already present.
            if (q.ExecuteScalar() != null) return;
        }

        using var cmd = conn.CreateCommand();
        // IF NOT EXISTS is a second guard in case the column appears between the check and the
        // ALTER.
        cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN IF NOT EXISTS {ddl}";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// user_permissions boşsa eski can_* bayraklarından izinleri bir kez türetir: her aktif
    /// kullanıcıya rol şablonu (Patron ya da Tezgahtar) uygulanır; en az bir kullanıcıda bayrak
    /// varsa kodlar bayraklara göre verilir ya da geri alınır.
    /// </summary>
    private static void MigrateLegacyPermissions(Npgsql.NpgsqlConnection conn)
    {
        // A one-shot migration keyed on user_permissions being empty; once any permission row
        // exists it never runs again.
        bool hasAny;
        using (var q = conn.CreateCommand())
        {
            q.CommandText = "SELECT EXISTS (SELECT 1 FROM user_permissions)";
            // EXISTS always returns a boolean, so the cast cannot meet a null.
            hasAny = (bool)q.ExecuteScalar()!;
        }
        if (hasAny) return;

        var users = new List<(int Id, string Tier, bool Rep, bool Price, bool Disc, bool Del, bool Ref,
                              bool Settings, bool Users)>();
        using (var q = conn.CreateCommand())
        {
            // A null role is read as Tezgahtar, and inactive users are left out of the migration.
            q.CommandText = """
                SELECT id, COALESCE(role, 'Tezgahtar'), can_view_reports, can_change_price, can_discount,
                       can_delete_records, can_refund, can_manage_settings, can_manage_users
                FROM users WHERE is_active = 1
                """;
            using var r = q.ExecuteReader();
            // Any role other than exactly "Patron" becomes Tezgahtar. A flag counts as true only
            // when its value is 1, so a value of 2 reads as false.
            while (r.Read())
                users.Add((r.GetInt32(0), r.GetString(1) == "Patron" ? "Patron" : "Tezgahtar",
                    r.GetInt32(2) == 1, r.GetInt32(3) == 1, r.GetInt32(4) == 1,
                    r.GetInt32(5) == 1, r.GetInt32(6) == 1,
                    r.GetInt32(7) == 1, r.GetInt32(8) == 1));
        }
        // With no active users there is nothing to migrate, and user_permissions stays empty, so
        // the check runs again on the next start.
        if (users.Count == 0) return;

        // PermissionService works through its own EF contexts, separate from conn and its
        // transaction state.
        var connStr = DbConfig.ConnectionString;
        var perms = new Services.Auth.PermissionService(() => new EczaDbContext(connStr));

        // Every active user first gets the template for their tier, with each change attributed to
        // "sistem-goc".
        foreach (var (uid, tier, _, _, _, _, _, _, _) in users)
            perms.ApplyRoleTemplate(uid, tier, "sistem-goc");

        // When no user has any legacy flag set, the templates stand as applied, for example in a
        // database where every can_* value is 0.
        if (!users.Any(u => u.Rep || u.Users || u.Settings || u.Price || u.Disc || u.Del || u.Ref))
            return;

        // Otherwise the flags override the template for every user, including users whose flags
        // are all 0. A Patron with no flags therefore has the flag-driven codes revoked.
        foreach (var u in users)
        {
            // This local function captures the current u, so each grant or revoke targets the user
            // of this iteration.
            void SetPermission(string code, bool allowed)
            {
                // An InvalidOperationException from Revoke is swallowed so one refused revoke does
                // not stop the migration; exceptions from Grant propagate.
                if (allowed)
                    perms.Grant(u.Id, code, "sistem-goc");
                else
                    try { perms.Revoke(u.Id, code, "sistem-goc"); }
                    catch (InvalidOperationException) { }
            }

            // The single reports flag controls three screen codes together.
            SetPermission("ekran.raporlar", u.Rep);
            SetPermission("ekran.on_muhasebe", u.Rep);
            SetPermission("ekran.isletme", u.Rep);

            SetPermission("ekran.ayarlar", u.Settings);
            SetPermission("ekran.kullanicilar", u.Users);

            SetPermission("eylem.fiyat_degistir", u.Price);
            SetPermission("eylem.iskonto", u.Disc);
            SetPermission("eylem.kayit_sil", u.Del);
            SetPermission("eylem.iade", u.Ref);

            // Profit and cost visibility follow the tier, not any legacy flag: Patron is granted
            // both, and every other tier has them revoked.
            bool profit = u.Tier == "Patron";
            SetPermission("alan.karlilik", profit);
            SetPermission("alan.maliyet", profit);
        }
    }

    /// <summary>
    /// stock_movements'ta kullanılıp movement_types'ta karşılığı olmayan her id için
    /// "LEGACY_&lt;id&gt;" kodlu bir hareket tipi ekler; yön, o id'deki ortalama stok
    /// değişiminin işaretinden türetilir.
    /// </summary>
    internal static void RepairOrphanMovementTypes(Npgsql.NpgsqlConnection conn)
    {
        // Both tables must exist; on databases without either one the repair is skipped.
        if (!TableExists(conn, "movement_types") || !TableExists(conn, "stock_movements")) return;

        // The insert and the sequence adjustment commit together or not at all; if either throws,
        // disposing the uncommitted transaction rolls it back.
        using var tx = conn.BeginTransaction();

        int inserted;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Example: unknown type 7 with stock changes of +5 and -15 averages -5, so LEGACY_7 is
            // inserted with direction -1. An average of 0 or more gives direction 1, and ON
            // CONFLICT skips ids that already exist.
            cmd.CommandText = """
                INSERT INTO movement_types (id, code, name, direction)
                SELECT sm.movement_type_id,
                       'LEGACY_' || sm.movement_type_id,
                       'Eski Hareket ' || sm.movement_type_id,
                       CASE WHEN AVG(sm.new_stock - sm.previous_stock) < 0 THEN -1 ELSE 1 END
                FROM stock_movements sm
                WHERE sm.movement_type_id NOT IN (SELECT id FROM movement_types)
                GROUP BY sm.movement_type_id
                ON CONFLICT (id) DO NOTHING;
                """;
            // ExecuteNonQuery returns the number of rows inserted, which decides whether the
            // sequence needs moving.
            inserted = cmd.ExecuteNonQuery();
        }

        if (inserted > 0)
        {
            // Kayıtlar sabit id ile eklendiği için dizi MAX(id)'in gerisinde kalabilir;
            // sonraki INSERT'lerin çakışmaması için dizi ileri alınır.
            using var seqCmd = conn.CreateCommand();
            seqCmd.Transaction = tx;
            // Example: if LEGACY_12 is inserted while the sequence is at 5, setval moves it to 12,
            // so the next generated id is 13 and does not collide.
            seqCmd.CommandText = """
                SELECT setval(pg_get_serial_sequence('movement_types','id'), (SELECT MAX(id) FROM movement_types));
                """;
            seqCmd.ExecuteNonQuery();
        }

        // Nothing is visible to other sessions until this commit.
        tx.Commit();
    }

    private static string ReadEmbeddedSql(string fileName)
    {
        // Looks only in this assembly's manifest resources.
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resource = assembly.GetManifestResourceNames()
            .First(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        // The stream and reader are disposed once the whole text has been read.
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Adds ten demo products, five services and five stock items, to an empty products table in
    /// one save.
    /// </summary>
    private static void Seed(EczaDbContext ctx)
    {
        // (Name, Barcode, Category, Unit, Qty, Price, VatRate, IsService, QuickKey)
        var items = new[]
        {
            ("Fotokopi A4 Siyah-Beyaz (sayfa)", (string?)null, "Fotokopi", "sayfa", 0,    2.00,  20.0, 1,  (int?)1),
            ("Fotokopi A4 Renkli (sayfa)",      (string?)null, "Fotokopi", "sayfa", 0,    5.00,  20.0, 1,  (int?)2),
            ("Çıktı A4 (sayfa)",                (string?)null, "Fotokopi", "sayfa", 0,    3.00,  20.0, 1,  (int?)3),
            ("Spiral Cilt",                     (string?)null, "Fotokopi", "adet",  0,   40.00,  20.0, 1,  (int?)4),
            ("Laminasyon A4",                   (string?)null, "Fotokopi", "adet",  0,   15.00,  20.0, 1,  (int?)5),
            ("Kurşun Kalem",          (string?)"8690345001234", "Kalem",     "adet",  200,   7.50,  20.0, 0,  (int?)6),
            ("Silgi",                 (string?)"8690345005678", "Kalem",     "adet",  150,   5.00,  20.0, 0,  (int?)7),
            ("A4 Fotokopi Kağıdı 500'lü", (string?)"8690345432101", "Kağıt",   "paket",  40, 185.00, 20.0, 0,  (int?)null),
            ("Spiralli Defter A4 80 Yaprak", (string?)"8690345998877", "Defter", "adet",  60,  55.00, 20.0, 0,  (int?)null),
            ("Örnek Roman (Kitap)",   (string?)"9789750812345", "Kitap",     "adet",  10, 120.00,  0.0, 0,  (int?)null),
        };

        // One timestamp is used for every row, in the same layout as the SQL to_char defaults, so
        // seeded and SQL-created rows sort alike.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Service rows (IsService 1) have no barcode and a quantity of 0 and take quick keys 1 to
        // 5; goods carry barcodes and stock.
        foreach (var (name, barcode, category, unit, qty, price, vat, isService, quickKey) in items)
        {
            // Each product carries one nested price; SaveChanges inserts the product first and
            // writes its key into the price row.
            ctx.Products.Add(new Entities.Product
            {
                Name = name,
                Barcode = barcode,
                Category = category,
                Unit = unit,
                Quantity = qty,
                VatRate = vat,
                IsService = isService,
                QuickKey = quickKey,
                IsActive = 1,
                CreatedAt = now,
                Prices =
                {
                    new Entities.ProductPrice
                    {
                        // The seed price is marked as the current retail price.
                        PriceType = "retail",
                        Price = price,
                        IsCurrent = 1
                    }
                }
            });
        }

        // A single SaveChanges writes all products and prices, so a failure leaves no partial demo
        // data.
        ctx.SaveChanges();
    }
}
