/*
 * EF Core context on PostgreSQL through Npgsql that connects with the connection string passed in,
 * or with DbConfig.ConnectionString by default. OnModelCreating first gives every entity an
 * explicit table, then adds the permission composite key and the product-to-prices link. Last, it
 * renames every column of every mapped type to snake_case, so the renaming also reaches types
 * registered only through the table list. TakePaymentTablockLock runs a raw LOCK TABLE, which in
 * PostgreSQL takes effect only inside an open transaction.
 */
using System.Text.RegularExpressions;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Data;

/// <summary>
/// PostgreSQL EF Core bağlamı. Tablo adları açıkça verilir; kolonlar özellik adlarının snake_case hâlidir
/// (VatRate → vat_rate, Payment2Type → payment2_type).
/// </summary>
public class EczaDbContext : DbContext
{
    private readonly string _connectionString;

    /// <summary>
    /// The parameterless constructor reads DbConfig.ConnectionString at construction time, so each
    /// new context gets the value current at that moment.
    /// </summary>
    public EczaDbContext() : this(DbConfig.ConnectionString) { }
    public EczaDbContext(string connectionString) => _connectionString = connectionString;

    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerLedgerEntry> CustomerLedger => Set<CustomerLedgerEntry>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<InvoiceItem> InvoiceItems => Set<InvoiceItem>();
    public DbSet<MovementType> MovementTypes => Set<MovementType>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<NeedsItem> NeedsItems => Set<NeedsItem>();
    public DbSet<TodoTask> TodoTasks => Set<TodoTask>();
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();
    public DbSet<PurchaseItem> PurchaseItems => Set<PurchaseItem>();
    public DbSet<MarketProduct> MarketProducts => Set<MarketProduct>();
    public DbSet<SchoolList> SchoolLists => Set<SchoolList>();
    public DbSet<SchoolListItem> SchoolListItems => Set<SchoolListItem>();
    public DbSet<AppUser> AppUsers => Set<AppUser>();
    public DbSet<UserPermissionRow> UserPermissionRows => Set<UserPermissionRow>();
    public DbSet<PermissionAuditRow> PermissionAudits => Set<PermissionAuditRow>();
    public DbSet<CustomOrder> CustomOrders => Set<CustomOrder>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        => optionsBuilder.UseNpgsql(_connectionString);

    protected override void OnModelCreating(ModelBuilder b)
    {
        // ProductPrice has no DbSet. Listing it here is what maps it to product_prices; otherwise
        // it is reached only through Product.Prices.
        var tables = new (Type Type, string Table)[]
        {
            (typeof(Product), "products"), (typeof(ProductPrice), "product_prices"),
            (typeof(ProductBarcode), "product_barcodes"), (typeof(Category), "categories"),
            (typeof(Company), "companies"), (typeof(Customer), "customers"),
            (typeof(CustomerLedgerEntry), "customer_ledger"), (typeof(Invoice), "invoices"),
            (typeof(InvoiceItem), "invoice_items"), (typeof(MovementType), "movement_types"),
            (typeof(StockMovement), "stock_movements"), (typeof(Expense), "expenses"),
            (typeof(NeedsItem), "needs_list"), (typeof(TodoTask), "todo_tasks"),
            (typeof(PurchaseInvoice), "purchase_invoices"), (typeof(PurchaseItem), "purchase_items"),
            (typeof(MarketProduct), "market_products"), (typeof(SchoolList), "school_lists"),
            (typeof(SchoolListItem), "school_list_items"), (typeof(AppUser), "users"),
            (typeof(UserPermissionRow), "user_permissions"), (typeof(PermissionAuditRow), "permission_audit"),
            (typeof(CustomOrder), "custom_orders"),
        };
        foreach (var (type, table) in tables)
            b.Entity(type).ToTable(table);

        // UserPermissionRow has no Id, so the pair (UserId, Code) is its key, allowing one row per
        // user and permission code.
        b.Entity<UserPermissionRow>().HasKey(p => new { p.UserId, p.Code });
        // ProductPrice has no back-reference to Product; ProductId alone is the foreign key to
        // products.
        b.Entity<Product>().HasMany(p => p.Prices).WithOne().HasForeignKey(p => p.ProductId);

        // This runs after every entity is registered, so every property gets renamed. The regex
        // puts an underscore before a capital that follows a lowercase letter or a digit:
        // PreviousStock → previous_stock, Payment2Type → payment2_type, Id → id.
        foreach (var entity in b.Model.GetEntityTypes())
            foreach (var prop in entity.GetProperties())
                prop.SetColumnName(Regex.Replace(prop.Name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant());
    }

    /// <summary>Satış numarası "bugünkü SF- sayısı + 1" ile verildiği için numaralandırmayı sıraya sokar.</summary>
    public void TakePaymentTablockLock()
        => Database.ExecuteSqlRaw("LOCK TABLE invoices IN SHARE ROW EXCLUSIVE MODE");
}
