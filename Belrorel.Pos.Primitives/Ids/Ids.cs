/*
 * Wraps ULIDs in one distinct record struct per kind of entity, so a product ID cannot be passed
 * where a category or gift card ID is expected, while all nine types keep the same shape. Each
 * type names its own prefix and creates fresh values with Ulid.NewUlid. It hands parsing and
 * formatting to the shared PrefixedIds helpers, passing its own Prefix so those helpers need no
 * knowledge of the type. Parse and TryParse go through the same helper family, and equality comes
 * from the record struct, comparing only the wrapped Ulid.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>Gift card identifier (ULID wrapper, optional <c>gift_</c> prefix).</summary>
public readonly record struct GiftCardId(Ulid Value) : IPrefixedId<GiftCardId>
{
    /// <summary>Display prefix.</summary>
    public static string Prefix => "gift";

    /// <summary>Creates a new identifier.</summary>
    public static GiftCardId New() => new(Ulid.NewUlid());

    /// <summary>Parses <c>gift_&lt;ulid&gt;</c> or raw ULID.</summary>
    public static GiftCardId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Attempts to parse a gift card ID.</summary>
    public static bool TryParse(string s, out GiftCardId id)
    {
        // Passing Prefix rather than a literal keeps the prefix this method accepts in step with
        // the one Parse expects and ToString writes.
        if (!PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            // On failure the out value is reset to default, so callers must act on the returned
            // bool and not inspect the ID.
            id = default;
            return false;
        }

        // On success the Ulid from the helper is wrapped as it is, with no further checks in this
        // type.
        id = new GiftCardId(u);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Gift card ledger entry identifier (<c>gcl_</c> prefix).</summary>
public readonly record struct GiftCardLedgerId(Ulid Value) : IPrefixedId<GiftCardLedgerId>
{
    /// <summary>Display prefix.</summary>
    public static string Prefix => "gcl";

    /// <summary>Creates a new identifier.</summary>
    public static GiftCardLedgerId New() => new(Ulid.NewUlid());

    /// <summary>Parses <c>gcl_&lt;ulid&gt;</c> or raw ULID.</summary>
    public static GiftCardLedgerId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Attempts to parse a ledger entry ID.</summary>
    public static bool TryParse(string s, out GiftCardLedgerId id)
    {
        // Same flow as gift card IDs but with the "gcl" prefix, so a ledger entry ID is read under
        // its own prefix and not the card's.
        if (!PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = default;
            return false;
        }

        // The wrapped Ulid identifies one ledger entry; the type gives no link to the gift card
        // that entry belongs to.
        id = new GiftCardLedgerId(u);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Audit log entry identifier (<c>audit_</c> prefix).</summary>
public readonly record struct AuditLogId(Ulid Value) : IPrefixedId<AuditLogId>
{
    /// <summary>Display prefix.</summary>
    public static string Prefix => "audit";

    /// <summary>Creates a new identifier.</summary>
    public static AuditLogId New() => new(Ulid.NewUlid());

    /// <summary>Parses <c>audit_&lt;ulid&gt;</c> or raw ULID.</summary>
    public static AuditLogId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Attempts to parse an audit log entry ID.</summary>
    public static bool TryParse(string s, out AuditLogId id)
    {
        // Audit entries parse with the "audit" prefix; apart from that prefix the flow matches
        // every other ID type here.
        if (!PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = default;
            return false;
        }

        // Two AuditLogId values are equal exactly when their wrapped Ulids are equal.
        id = new AuditLogId(u);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Books outbox entry identifier (<c>bobx_</c> prefix).</summary>
public readonly record struct BooksOutboxEntryId(Ulid Value) : IPrefixedId<BooksOutboxEntryId>
{
    /// <summary>Display prefix.</summary>
    public static string Prefix => "bobx";

    /// <summary>Creates a new identifier.</summary>
    public static BooksOutboxEntryId New() => new(Ulid.NewUlid());

    /// <summary>Parses <c>bobx_&lt;ulid&gt;</c> or raw ULID.</summary>
    public static BooksOutboxEntryId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Attempts to parse an outbox entry ID.</summary>
    public static bool TryParse(string s, out BooksOutboxEntryId id)
    {
        // Outbox entry IDs use the "bobx" prefix; the type keeps them apart from audit and ledger
        // IDs even though all three wrap the same Ulid type.
        if (!PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = default;
            return false;
        }

        id = new BooksOutboxEntryId(u);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Product identifier (<c>prod_</c> prefix).</summary>
public readonly record struct ProductId(Ulid Value) : IPrefixedId<ProductId>
{
    /// <summary>Display prefix.</summary>
    public static string Prefix => "prod";

    /// <summary>Creates a new identifier.</summary>
    public static ProductId New() => new(Ulid.NewUlid());

    /// <summary>Parses <c>prod_&lt;ulid&gt;</c> or raw ULID.</summary>
    public static ProductId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Attempts to parse a product ID.</summary>
    public static bool TryParse(string s, out ProductId id)
    {
        // ProductId parses with the same "prod" Prefix that its ToString passes to
        // PrefixedIds.Format.
        if (!PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = default;
            return false;
        }

        // Because New draws from Ulid.NewUlid, whose leading bits are a millisecond timestamp,
        // products created later usually sort after earlier ones when ordered by Value.
        id = new ProductId(u);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Product variant identifier (<c>var_</c> prefix).</summary>
public readonly record struct ProductVariantId(Ulid Value) : IPrefixedId<ProductVariantId>
{
    /// <summary>Display prefix.</summary>
    public static string Prefix => "var";

    /// <summary>Creates a new identifier.</summary>
    public static ProductVariantId New() => new(Ulid.NewUlid());

    /// <summary>Parses <c>var_&lt;ulid&gt;</c> or raw ULID.</summary>
    public static ProductVariantId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Attempts to parse a variant ID.</summary>
    public static bool TryParse(string s, out ProductVariantId id)
    {
        // Variant IDs use "var"; a variant's link to its product is not held in this type and must
        // be stored alongside it.
        if (!PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = default;
            return false;
        }

        // The default value set on the failure path above is never returned together with true.
        id = new ProductVariantId(u);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Product barcode row identifier (<c>bcd_</c> prefix).</summary>
public readonly record struct ProductBarcodeId(Ulid Value) : IPrefixedId<ProductBarcodeId>
{
    /// <summary>Display prefix.</summary>
    public static string Prefix => "bcd";

    /// <summary>Creates a new identifier.</summary>
    public static ProductBarcodeId New() => new(Ulid.NewUlid());

    /// <summary>Parses <c>bcd_&lt;ulid&gt;</c> or raw ULID.</summary>
    public static ProductBarcodeId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Attempts to parse a barcode row ID.</summary>
    public static bool TryParse(string s, out ProductBarcodeId id)
    {
        // Barcode row IDs name a stored barcode row under "bcd"; the scanned barcode text itself
        // is not this value.
        if (!PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = default;
            return false;
        }

        // The barcode row ID wraps only the parsed Ulid.
        id = new ProductBarcodeId(u);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Product image identifier (<c>img_</c> prefix).</summary>
public readonly record struct ProductImageId(Ulid Value) : IPrefixedId<ProductImageId>
{
    /// <summary>Display prefix.</summary>
    public static string Prefix => "img";

    /// <summary>Creates a new identifier.</summary>
    public static ProductImageId New() => new(Ulid.NewUlid());

    /// <summary>Parses <c>img_&lt;ulid&gt;</c> or raw ULID.</summary>
    public static ProductImageId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Attempts to parse a product image ID.</summary>
    public static bool TryParse(string s, out ProductImageId id)
    {
        // Image IDs follow the same contract under "img": false plus default on failure, true plus
        // the wrapped Ulid on success.
        if (!PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = default;
            return false;
        }

        id = new ProductImageId(u);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Product category identifier (<c>cat_</c> prefix).</summary>
public readonly record struct CategoryId(Ulid Value) : IPrefixedId<CategoryId>
{
    /// <summary>Display prefix.</summary>
    public static string Prefix => "cat";

    /// <summary>Creates a new identifier.</summary>
    public static CategoryId New() => new(Ulid.NewUlid());

    /// <summary>Parses <c>cat_&lt;ulid&gt;</c> or raw ULID.</summary>
    public static CategoryId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    /// <summary>Attempts to parse a category ID.</summary>
    public static bool TryParse(string s, out CategoryId id)
    {
        // Category IDs use "cat"; like every type here, the prefix comes from the static Prefix
        // property and is never stored in the value.
        if (!PrefixedIds.TryParseValue(s, Prefix, out var u))
        {
            id = default;
            return false;
        }

        // Equality and hashing of the result depend only on this Ulid, so IDs parsed from
        // different text for the same Ulid compare equal.
        id = new CategoryId(u);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
