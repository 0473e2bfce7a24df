/*
 * The ids of the identity, customer and catalog-detail tables, in the same shape as the ids beside
 * them: a Ulid wrapped in one record struct per kind, printed after its own prefix through the
 * shared PrefixedIds helpers.
 */
namespace Belrorel.Pos.Primitives.Ids;

/// <summary>Prefixed Ulid identifier for merchants. Wire form: <c>"mer_"</c> followed by the Ulid.</summary>
public readonly record struct MerchantId(Ulid Value) : IPrefixedId<MerchantId>
{
    public static string Prefix => "mer";

    public static MerchantId New() => new(Ulid.NewUlid());

    public static MerchantId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out MerchantId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new MerchantId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Prefixed Ulid identifier for locations. Wire form: <c>"loc_"</c> followed by the Ulid.</summary>
public readonly record struct LocationId(Ulid Value) : IPrefixedId<LocationId>
{
    public static string Prefix => "loc";

    public static LocationId New() => new(Ulid.NewUlid());

    public static LocationId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out LocationId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new LocationId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Prefixed Ulid identifier for terminals. Wire form: <c>"term_"</c> followed by the Ulid.</summary>
public readonly record struct TerminalId(Ulid Value) : IPrefixedId<TerminalId>
{
    public static string Prefix => "term";

    public static TerminalId New() => new(Ulid.NewUlid());

    public static TerminalId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out TerminalId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new TerminalId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Prefixed Ulid identifier for employees. Wire form: <c>"emp_"</c> followed by the Ulid.</summary>
public readonly record struct EmployeeId(Ulid Value) : IPrefixedId<EmployeeId>
{
    public static string Prefix => "emp";

    public static EmployeeId New() => new(Ulid.NewUlid());

    public static EmployeeId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out EmployeeId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new EmployeeId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Prefixed Ulid identifier for customers. Wire form: <c>"cust_"</c> followed by the Ulid.</summary>
public readonly record struct CustomerId(Ulid Value) : IPrefixedId<CustomerId>
{
    public static string Prefix => "cust";

    public static CustomerId New() => new(Ulid.NewUlid());

    public static CustomerId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out CustomerId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new CustomerId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Prefixed Ulid identifier for sessions. Wire form: <c>"sess_"</c> followed by the Ulid.</summary>
public readonly record struct SessionId(Ulid Value) : IPrefixedId<SessionId>
{
    public static string Prefix => "sess";

    public static SessionId New() => new(Ulid.NewUlid());

    public static SessionId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out SessionId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new SessionId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Prefixed Ulid identifier for customer tags. Wire form: <c>"tag_"</c> followed by the Ulid.</summary>
public readonly record struct TagId(Ulid Value) : IPrefixedId<TagId>
{
    public static string Prefix => "tag";

    public static TagId New() => new(Ulid.NewUlid());

    public static TagId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out TagId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new TagId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Prefixed Ulid identifier for modifiers. Wire form: <c>"mod_"</c> followed by the Ulid.</summary>
public readonly record struct ModifierId(Ulid Value) : IPrefixedId<ModifierId>
{
    public static string Prefix => "mod";

    public static ModifierId New() => new(Ulid.NewUlid());

    public static ModifierId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out ModifierId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new ModifierId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Prefixed Ulid identifier for modifier groups. Wire form: <c>"mgrp_"</c> followed by the Ulid.</summary>
public readonly record struct ModifierGroupId(Ulid Value) : IPrefixedId<ModifierGroupId>
{
    public static string Prefix => "mgrp";

    public static ModifierGroupId New() => new(Ulid.NewUlid());

    public static ModifierGroupId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out ModifierGroupId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new ModifierGroupId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Prefixed Ulid identifier for store-credit ledger entries. Wire form: <c>"scl_"</c> followed by the Ulid.</summary>
public readonly record struct StoreCreditLedgerId(Ulid Value) : IPrefixedId<StoreCreditLedgerId>
{
    public static string Prefix => "scl";

    public static StoreCreditLedgerId New() => new(Ulid.NewUlid());

    public static StoreCreditLedgerId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out StoreCreditLedgerId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new StoreCreditLedgerId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Prefixed Ulid identifier for customer addresses. Wire form: <c>"cadr_"</c> followed by the Ulid.</summary>
public readonly record struct CustomerAddressId(Ulid Value) : IPrefixedId<CustomerAddressId>
{
    public static string Prefix => "cadr";

    public static CustomerAddressId New() => new(Ulid.NewUlid());

    public static CustomerAddressId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out CustomerAddressId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new CustomerAddressId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}

/// <summary>Prefixed Ulid identifier for bundle components. Wire form: <c>"bcmp_"</c> followed by the Ulid.</summary>
public readonly record struct BundleComponentId(Ulid Value) : IPrefixedId<BundleComponentId>
{
    public static string Prefix => "bcmp";

    public static BundleComponentId New() => new(Ulid.NewUlid());

    public static BundleComponentId Parse(string s) => new(PrefixedIds.ParseValue(s, Prefix));

    public static bool TryParse(string? s, out BundleComponentId id)
    {
        var ok = PrefixedIds.TryParseValue(s, Prefix, out var u);
        id = ok ? new BundleComponentId(u) : default;
        return ok;
    }

    public override string ToString() => PrefixedIds.Format(Prefix, Value);
}
