/*
 * Plain row classes for EczaDbContext, each mapped to one table. An integer Id is the key by
 * convention, except on UserPermissionRow. Links between rows are stored as plain integer ids
 * rather than navigations, and Product.Prices is the only collection. Property initializers set
 * what a new row gets when the caller leaves a value unset, such as IsActive 1 and empty required
 * names.
 */
namespace CybeZa.WPF.Data.Entities;

// Tablo kayıtları. Bayraklar int 0/1, tarihler ISO metin (yyyy-MM-dd HH:mm:ss), para/oran double.

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Barcode { get; set; }
    public string? Category { get; set; }
    public string? Unit { get; set; }
    /// <summary>
    /// Stock is a whole-unit count, so partial quantities cannot be stored.
    /// </summary>
    public int Quantity { get; set; }
    public int MinStock { get; set; }
    public string? ShelfLocation { get; set; }
    public double VatRate { get; set; }
    public int IsService { get; set; }
    /// <summary>
    /// Nullable, so a product without a quick key stores null rather than zero.
    /// </summary>
    public int? QuickKey { get; set; }
    /// <summary>
    /// Defaults to 1, so a new product is shown unless the caller clears the flag.
    /// </summary>
    public int PosVisible { get; set; } = 1;
    public string? ImagePath { get; set; }
    public int IsFavorite { get; set; }
    public int? CompanyId { get; set; }
    public int IsActive { get; set; } = 1;
    public string? CreatedAt { get; set; }
    /// <summary>
    /// This is the only navigation collection among these classes. The context links it through
    /// ProductPrice.ProductId. It starts as an empty list, so adding to it needs no null check.
    /// </summary>
    public ICollection<ProductPrice> Prices { get; set; } = new List<ProductPrice>();
}

public class ProductPrice
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    /// <summary>
    /// Holds one of the PriceTypes texts and is matched by exact string.
    /// </summary>
    public string PriceType { get; set; } = "";
    public double Price { get; set; }
    /// <summary>
    /// Defaults to 1, so a newly added price row counts as current unless the caller clears the
    /// flag.
    /// </summary>
    public int IsCurrent { get; set; } = 1;
}

public class ProductBarcode
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string Barcode { get; set; } = "";
    /// <summary>
    /// A 0/1 flag that defaults to 0, so a newly added barcode is not primary.
    /// </summary>
    public int IsPrimary { get; set; }
}

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int IsActive { get; set; } = 1;
    public int PosVisible { get; set; } = 1;
    public int? PosOrder { get; set; }
}

public class Company
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? TaxNumber { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public string? CompanyType { get; set; }
    public int IsActive { get; set; } = 1;
}

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? TaxId { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public double CreditLimit { get; set; }
    /// <summary>
    /// Stored as a double; ledger entries also carry their own BalanceAfter snapshot.
    /// </summary>
    public double CurrentBalance { get; set; }
    /// <summary>
    /// Defaults to the Bireysel text. The qualified name points at the CustomerType constants
    /// class, which the property of the same name would otherwise shadow inside this class.
    /// </summary>
    public string CustomerType { get; set; } = Entities.CustomerType.Bireysel;
    /// <summary>
    /// Nullable id of another customer row; it is null when the customer has no parent.
    /// </summary>
    public int? ParentCustomerId { get; set; }
    public string? ContactTitle { get; set; }
    public int IsActive { get; set; } = 1;
}

/// <summary>customers.customer_type değerleri.</summary>
public static class CustomerType
{
    public const string Bireysel = "Bireysel";
    /// <summary>
    /// The constant named Firma stores the text Kurumsal, so compare against the constant, not its
    /// name.
    /// </summary>
    public const string Firma = "Kurumsal";
}

public class Invoice
{
    public int Id { get; set; }
    public string? InvoiceNumber { get; set; }
    /// <summary>
    /// Holds one of the InvoiceTypes texts: sale, return or return_cancel.
    /// </summary>
    public string InvoiceType { get; set; } = "";
    /// <summary>
    /// Nullable ISO text in the yyyy-MM-dd HH:mm:ss form, so string order matches time order.
    /// </summary>
    public string? InvoiceDate { get; set; }
    public double Subtotal { get; set; }
    public double TaxAmount { get; set; }
    public double Discount { get; set; }
    public double Total { get; set; }
    public double Paid { get; set; }
    public double ChangeAmount { get; set; }
    public string? PaymentType { get; set; }
    public string? Payment2Type { get; set; }
    /// <summary>
    /// The second payment is optional: both its type and its amount are nullable and stay null
    /// unless set.
    /// </summary>
    public double? Payment2Amount { get; set; }
    /// <summary>
    /// Defaults to 1 for a new invoice. Cancellation is stored separately, in the text columns
    /// CancelledAt and CancelledBy.
    /// </summary>
    public int Status { get; set; } = 1;
    public int? CustomerId { get; set; }
    /// <summary>
    /// The customer name is kept as text beside the nullable CustomerId, so an invoice can carry a
    /// name without a customer row.
    /// </summary>
    public string? Customer { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>
    /// Nullable id of another invoice row; RefItemId on InvoiceItem is the item-level counterpart.
    /// </summary>
    public int? RefInvoiceId { get; set; }
    public string? Notes { get; set; }
    public string? CancelledAt { get; set; }
    public string? CancelledBy { get; set; }
    /// <summary>Satışı yapan; created_by'dan okunur.</summary>
    public string? UserName => CreatedBy;
}

public class InvoiceItem
{
    public int Id { get; set; }
    public int InvoiceId { get; set; }
    public int? ProductId { get; set; }
    public string? Barcode { get; set; }
    public string ProductName { get; set; } = "";
    /// <summary>
    /// Whole units, an int like Product.Quantity and StockMovement.Quantity.
    /// </summary>
    public int Quantity { get; set; }
    public double UnitPrice { get; set; }
    public double Total { get; set; }
    public double Discount { get; set; }
    public double TaxRate { get; set; }
    public double TaxAmount { get; set; }
    public int? RefItemId { get; set; }
}

public class MovementType
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Direction is a plain int; MovementTypeCodes and MovementGroups hold the texts for the code
    /// and name columns.
    /// </summary>
    public int Direction { get; set; }
}

public class StockMovement
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public int MovementTypeId { get; set; }
    public int? InvoiceId { get; set; }
    public int? InvoiceItemId { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// The stock levels before and after the movement are stored on the row itself.
    /// </summary>
    public int PreviousStock { get; set; }
    public int NewStock { get; set; }
    public double? UnitPrice { get; set; }
    public string? Notes { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}

public class CustomerLedgerEntry
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int? InvoiceId { get; set; }
    /// <summary>
    /// One of the LedgerEntryType texts, debit or credit.
    /// </summary>
    public string EntryType { get; set; } = "";
    /// <summary>
    /// Nullable; LedgerEntryKind texts such as return or opening classify the entry further.
    /// </summary>
    public string? EntryKind { get; set; }
    public double Amount { get; set; }
    /// <summary>
    /// The balance after this entry has been applied.
    /// </summary>
    public double BalanceAfter { get; set; }
    public string? Description { get; set; }
    public string? PaymentMethod { get; set; }
    public string? ReceiptNo { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>
    /// A cancellation is stored as a time and a user text on the entry itself.
    /// </summary>
    public string? CancelledAt { get; set; }
    public string? CancelledBy { get; set; }
}

public class Expense
{
    public int Id { get; set; }
    public string ExpenseDate { get; set; } = "";
    /// <summary>
    /// Defaults to the text Diğer when no category is given.
    /// </summary>
    public string Category { get; set; } = "Diğer";
    public double Amount { get; set; }
    public string? Note { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}

public class NeedsItem
{
    public int Id { get; set; }
    public int? ProductId { get; set; }
    public string Title { get; set; } = "";
    public string? Note { get; set; }
    public int IsDone { get; set; }
    public string? CreatedAt { get; set; }
    public string? DoneAt { get; set; }
}

public class TodoTask
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string? Note { get; set; }
    public string? DueDate { get; set; }
    public int IsDone { get; set; }
    public string? CreatedAt { get; set; }
    public string? DoneAt { get; set; }
}

public class PurchaseInvoice
{
    public int Id { get; set; }
    public string DocType { get; set; } = "purchase";
    public int? SupplierId { get; set; }
    public string? InvoiceNo { get; set; }
    public string InvoiceDate { get; set; } = "";
    public double Total { get; set; }
    public string? Notes { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}

public class PurchaseItem
{
    public int Id { get; set; }
    public int PurchaseId { get; set; }
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public double UnitCost { get; set; }
    public double Total { get; set; }
}

public class MarketProduct
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string PushedAt { get; set; } = "";
    public double LastPrice { get; set; }
    public int LastStock { get; set; }
}

public class SchoolList
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? School { get; set; }
    public string? ClassName { get; set; }
    public string? CreatedAt { get; set; }
    public int IsActive { get; set; } = 1;
}

public class SchoolListItem
{
    public int Id { get; set; }
    public int ListId { get; set; }
    public int ProductId { get; set; }
    public int Quantity { get; set; }
}

public class AppUser
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public string? Username { get; set; }
    /// <summary>
    /// Password, PinHash and PinSalt are separate nullable text columns, so a user row may have
    /// none of them set.
    /// </summary>
    public string? Password { get; set; }
    public string? PinHash { get; set; }
    public string? PinSalt { get; set; }
    public int IsActive { get; set; } = 1;
    public string? CreatedAt { get; set; }
    /// <summary>
    /// Nullable limit: null leaves it unset, which is distinct from zero.
    /// </summary>
    public double? MaxDiscountPct { get; set; }
    public double? MaxDiscountAmount { get; set; }
}

public class UserPermissionRow
{
    /// <summary>
    /// There is no Id property; UserId and Code form the key that EczaDbContext sets.
    /// </summary>
    public int UserId { get; set; }
    public string Code { get; set; } = "";
    /// <summary>
    /// A 0/1 flag stored as an int, like the other flags.
    /// </summary>
    public int Allowed { get; set; }
}

public class PermissionAuditRow
{
    public int Id { get; set; }
    public int TargetUserId { get; set; }
    public string Code { get; set; } = "";
    /// <summary>
    /// Nullable texts holding the permission value before and after the change.
    /// </summary>
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string ChangedBy { get; set; } = "";
    /// <summary>
    /// Non-null ISO text that defaults to empty, like ChangedBy.
    /// </summary>
    public string CreatedAt { get; set; } = "";
}

public class CustomOrder
{
    public int Id { get; set; }
    public string? CreatedAt { get; set; }
    public string Status { get; set; } = "";
    public double DepositAmount { get; set; }
}
