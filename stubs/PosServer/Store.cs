/*
 * Stand-in for the POS server's database and for the outside services behind it. Everything is
 * held in memory behind one lock (Gate) and seeded at start from seed.json. Besides the server's
 * own data (catalog with its change sequence, stock, sales, refunds, shifts, customers, punches,
 * audit events, gift cards, store credit and holds) it stands in for: the Belrorel sign-in
 * service (authorization codes and access tokens, always the demo owner's account), the card
 * processor and reader (a payment intent succeeds by itself after ReaderDelay with a Visa card
 * ending 4242, entry method Contactless), the e-mail provider (a message is recorded and answered
 * queued) and the subscription authority, which answers unpaid: no merchant is active unless a
 * test that hosts the stand-in calls SetSubscriptionActive. Operations return the answer body, or
 * null for no content, or throw ApiException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Belrorel.Pos.Application.Identity;
using Belrorel.Pos.Contracts.Customers;
using Belrorel.Pos.Contracts.Inventory;
using Belrorel.Pos.Contracts.Payments;
using Belrorel.Pos.Contracts.Receipts;
using Belrorel.Pos.Contracts.Sync;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Stubs.PosServer;

/// <summary>An answer other than success: the status and its body.</summary>
public sealed class ApiException(int status, object body) : Exception($"HTTP {status}")
{
    public int Status { get; } = status;
    public object Body { get; } = body;
}

public sealed class PosStore
{
    /// <summary>How long the stand-in card reader takes before the card is read and approved.</summary>
    public static readonly TimeSpan ReaderDelay = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan HoldLifetime = TimeSpan.FromMinutes(15);
    private static readonly string[] PunchTypes = ["ClockIn", "ClockOut", "BreakStart", "BreakEnd"];

    private static readonly JsonSerializerOptions SeedOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        // Seed rows are contract snapshots without the members the store fills in (UpdatedAt, ids).
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { t => { foreach (var p in t.Properties) p.IsRequired = false; } } },
    };

    private readonly string _planId;
    private readonly string _currency;
    private readonly StoreSnapshot _store;
    private readonly HashSet<string> _activeMerchants = [];
    private readonly List<Staff> _staff = [];
    private readonly List<TerminalRecord> _terminals = [];
    private readonly Dictionary<string, (long Sequence, CatalogChange Change)> _catalog = [];
    private long _sequence;
    private readonly Dictionary<string, int> _stock = [];
    private readonly Dictionary<string, (TransactionSyncRequest Request, TransactionSyncResponse Response)> _transactions = [];
    private readonly Dictionary<string, RefundSyncResponse> _refunds = [];
    private readonly Dictionary<string, ShiftSyncRequest> _shifts = [];
    private readonly Dictionary<string, CustomerSnapshot> _customers = [];
    private readonly Dictionary<string, long> _storeCredit = [];
    private readonly Dictionary<string, GiftCard> _giftCards = [];
    private readonly Dictionary<string, Hold> _holds = [];
    private readonly Dictionary<string, Intent> _intents = [];
    private readonly List<TimePunchRequest> _punches = [];
    private readonly Dictionary<string, JsonElement> _auditEvents = [];
    private readonly List<ReceiptEmailRequest> _emails = [];
    private readonly Dictionary<string, (string Account, string Redirect, string Challenge, DateTimeOffset Expires)> _codes = [];
    private readonly Dictionary<string, (string Account, DateTimeOffset Expires)> _tokens = [];

    public PosStore(SeedFile seed)
    {
        var now = DateTimeOffset.UtcNow;
        _planId = seed.PlanId;
        _currency = seed.Store.Currency;
        _store = seed.Store with { MerchantId = MerchantId, LocationId = LocationId, UpdatedAt = now };
        Publish(Change("StoreSettings", LocationId) with { Store = _store });
        foreach (var s in seed.Staff)
        {
            var (hash, salt) = PinHasher.Hash(s.Pin);
            var id = (EmployeeId)typeof(WellKnownIds).GetField(s.WellKnownId)!.GetValue(null)!;
            _staff.Add(new Staff { Id = id.ToString(), DisplayName = s.DisplayName, Role = s.Role, PinHash = hash, PinSalt = salt, Account = s.BelrorelAccountId });
            PublishEmployee(_staff[^1]);
        }
        // Parse checks every seeded id, so a mistyped one stops the start instead of being skipped by the till.
        foreach (var c in seed.Categories) Publish(Change("Category", CategoryId.Parse(c.Id).ToString()) with { Category = c with { UpdatedAt = now } });
        foreach (var r in seed.TaxRates) Publish(Change("TaxRate", TaxRateId.Parse(r.Id).ToString()) with { TaxRate = r with { UpdatedAt = now } });
        foreach (var c in seed.TaxClasses) Publish(Change("TaxClass", TaxClassId.Parse(c.Id).ToString()) with { TaxClass = c with { UpdatedAt = now } });
        foreach (var p in seed.Products) Publish(Change("Product", ProductId.Parse(p.Id).ToString()) with { Product = p with { UpdatedAt = now } });
        foreach (var v in seed.Variants)
        {
            Publish(Change("ProductVariant", ProductVariantId.Parse(v.Id).ToString()) with { Variant = v with { UpdatedAt = now } });
            if (seed.Products.Any(p => p.Id == v.ProductId && p.TrackInventory)) _stock[v.Id] = seed.Stock.GetValueOrDefault(v.Id);
        }
        foreach (var b in seed.Barcodes) Publish(Change("ProductBarcode", ProductBarcodeId.Parse(b.Id).ToString()) with { Barcode = b });
        if (seed.QuickKeys is { } keys) Publish(Change("QuickKeys", LocationId) with { QuickKeys = keys with { LocationId = LocationId, UpdatedAt = now } });
        foreach (var c in seed.Customers)
        {
            UpsertCustomer(new CustomerUpsertRequest { Id = CustomerId.Parse(c.Id).ToString(), MerchantId = MerchantId, FirstName = c.FirstName, LastName = c.LastName, Email = c.Email, Phone = c.Phone });
            _storeCredit[c.Id] = c.StoreCreditMinor;
        }
        foreach (var g in seed.GiftCards)
        {
            var code = NormalizeCode(g.Code) ?? throw new FormatException($"Gift card code '{g.Code}' isn't 8 to 32 letters and digits.");
            _giftCards[code] = new GiftCard { Id = GiftCardId.Parse(g.Id).ToString(), Code = code, Balance = g.BalanceMinor };
        }
    }

    /// <summary>Guards every piece of state; the HTTP layer holds it for a whole request.</summary>
    public object Gate { get; } = new();

    public string MerchantId { get; } = WellKnownIds.DemoMerchant.ToString();

    public string LocationId { get; } = WellKnownIds.DemoLocation.ToString();

    /// <summary>Answers replayed by Idempotency-Key, by scope and key: body hash, status and JSON.</summary>
    public Dictionary<string, (string Hash, int Status, string? Json)> Replays { get; } = [];

    /// <summary>Reads seed JSON, by default the seed.json built into the stand-in.</summary>
    public static PosStore Load(string? json = null)
    {
        json ??= new StreamReader(typeof(PosStore).Assembly.GetManifestResourceStream("seed.json")!).ReadToEnd();
        return new PosStore(JsonSerializer.Deserialize<SeedFile>(json, SeedOptions)!);
    }

    public static ApiException Fail(int status, string error, string? detail = null, long? availableMinor = null, string? planId = null) =>
        new(status, new ApiError(error, detail, planId, availableMinor));

    /// <summary>The subscription authority: unpaid, so false unless a test set the merchant active.</summary>
    public bool IsSubscriptionActive(string merchantId)
    {
        lock (Gate) return _activeMerchants.Contains(merchantId);
    }

    /// <summary>Test-only: called by a test that hosts the stand-in in its own process; nothing else calls it.</summary>
    public void SetSubscriptionActive(MerchantId merchantId, bool active)
    {
        lock (Gate)
        {
            if (active) _activeMerchants.Add(merchantId.ToString());
            else _activeMerchants.Remove(merchantId.ToString());
        }
    }

    public TransactionSyncRequest? FindTransaction(string id)
    {
        lock (Gate) return _transactions.TryGetValue(id, out var t) ? t.Request : null;
    }

    public int? OnHand(string variantId)
    {
        lock (Gate) return _stock.TryGetValue(variantId, out var n) ? n : null;
    }

    // ---- Belrorel sign-in stand-in ----

    /// <summary>Signs the browser in as the demo owner's Belrorel account and binds the code to the PKCE challenge.</summary>
    public string IssueCode(string redirectUri, string challenge)
    {
        var code = Secret();
        _codes[code] = (_staff.First(s => s.Account is not null).Account!, redirectUri, challenge, DateTimeOffset.UtcNow.AddMinutes(5));
        return code;
    }

    public object RedeemCode(string? code, string? redirectUri, string? verifier)
    {
        if (code is null || !_codes.Remove(code, out var grant) || grant.Expires < DateTimeOffset.UtcNow
            || grant.Redirect != redirectUri || verifier is null
            || Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_') != grant.Challenge)
            throw Fail(400, "invalid_grant");
        var token = Secret();
        _tokens[token] = (grant.Account, DateTimeOffset.UtcNow.AddHours(1));
        return new { access_token = token, token_type = "Bearer", expires_in = 3600 };
    }

    // ---- Terminals ----

    public TerminalRecord? Authenticate(string? credential) =>
        credential is null ? null : _terminals.FirstOrDefault(t => !t.Revoked && t.Credential == credential);

    public TerminalActivationResponse Activate(string? accessToken, TerminalActivationRequest request)
    {
        if (accessToken is null || !_tokens.TryGetValue(accessToken, out var token) || token.Expires < DateTimeOffset.UtcNow)
            throw Fail(401, "invalid_token", "Sign in with Belrorel again.");
        var owner = _staff.First(s => s.Account == token.Account);
        if (!IsSubscriptionActive(MerchantId))
            throw Fail(403, "subscription_required", "This Belrorel account has no active subscription that includes DalteVex.", planId: _planId);
        if (!owner.IsActive || owner.Role is not ("Owner" or "Manager"))
            throw Fail(403, "not_authorized", "Only the merchant's Owner or a Manager can activate a terminal.");
        if (string.IsNullOrWhiteSpace(request.DeviceId)) throw Fail(400, "invalid_request", "deviceId is required.");
        if (request.OwnerPin is { } pin)
        {
            if (PinPolicy.Validate(pin) is { } weak) throw Fail(422, "weak_pin", weak);
            (owner.PinHash, owner.PinSalt) = PinHasher.Hash(pin);
            PublishEmployee(owner);
        }
        else if (owner.PinHash.Length == 0)
        {
            throw Fail(422, "owner_pin_required");
        }

        // The same computer keeps its terminal; its earlier credential stops working.
        var terminal = _terminals.FirstOrDefault(t => t.DeviceId == request.DeviceId && !t.Revoked);
        if (terminal is null)
        {
            var first = _terminals.Count == 0;
            terminal = new TerminalRecord
            {
                Id = (first ? WellKnownIds.DemoWindowsTerminal : TerminalId.New()).ToString(),
                MerchantId = MerchantId, LocationId = LocationId, DeviceId = request.DeviceId,
                Name = first ? "Front Counter" : $"Register {_terminals.Count + 1}", Number = _terminals.Count + 1,
            };
            _terminals.Add(terminal);
        }
        terminal.Credential = Secret();
        return new TerminalActivationResponse(terminal.Credential, Merchant, Location, Ref(terminal),
            new ActivatedByDto(token.Account, owner.Id, owner.DisplayName), Subscription(MerchantId),
            _staff.Select(s => new ActivationEmployeeDto(s.Id, s.DisplayName, s.Role, s.IsActive, s.PinHash, s.PinSalt)).ToList());
    }

    public TerminalMeResponse Me(TerminalRecord t) => new(Merchant, Location, Ref(t), Subscription(t.MerchantId));

    public object? Deactivate(TerminalRecord t)
    {
        t.Revoked = true;
        return null;
    }

    // ---- Catalog and stock ----

    public CatalogSyncResponse Snapshot(TerminalRecord t, string? merchantId)
    {
        Own(t, merchantId);
        return new CatalogSyncResponse
        {
            Cursor = _sequence.ToString(), HasMore = false,
            Changes = _catalog.Values.OrderBy(e => e.Sequence).Select(e => e.Change).ToList(),
        };
    }

    public CatalogSyncResponse Delta(TerminalRecord t, string? merchantId, string? since, string? pageSize)
    {
        Own(t, merchantId);
        if (!long.TryParse(since, out var from) || from < 0) throw Fail(400, "invalid_cursor", "since must be a change sequence.");
        // A cursor ahead of this stand-in's sequence comes from before a restart: start over.
        if (from > _sequence) from = 0;
        var due = _catalog.Values.Where(e => e.Sequence > from).OrderBy(e => e.Sequence).ToList();
        var page = due.Take(int.TryParse(pageSize, out var size) ? Math.Clamp(size, 1, 1000) : 500).ToList();
        var cursor = (page.Count == 0 ? from : page[^1].Sequence).ToString();
        return new CatalogSyncResponse
        {
            Cursor = cursor, PreviousCursor = from.ToString(), HasMore = due.Count > page.Count,
            NextCursor = due.Count > page.Count ? cursor : null, Changes = page.Select(e => e.Change).ToList(),
        };
    }

    public StockLevelsResponse StockLevels(TerminalRecord t) => new()
    {
        LocationId = t.LocationId,
        Levels = _stock.Select(s => new StockLevelDto { VariantId = s.Key, OnHand = s.Value }).ToList(),
    };

    // ---- Sales, refunds, shifts ----

    /// <summary>Stores the sale, consumes its holds, moves stock and loads the gift cards it sold.</summary>
    public TransactionSyncResponse PostTransaction(TerminalRecord t, TransactionSyncRequest r)
    {
        Own(t, r.MerchantId);
        if (_transactions.TryGetValue(r.Id, out var known)) return known.Response;
        // Every hold is checked before anything changes.
        var held = r.Payments.Where(p => p.HoldId is not null).Select(p => (Payment: p, Hold: OpenHold(p.HoldId!, p.Amount))).ToList();
        foreach (var (payment, hold) in held)
        {
            hold.State = "consumed";
            if (hold.Kind == "GiftCard") _giftCards[hold.Key].Balance -= payment.Amount;
            else _storeCredit[hold.Key] -= payment.Amount;
        }
        // Training sales and voids leave stock and gift cards alone.
        if (!r.IsTrainingMode && r.Status == "Completed")
        {
            foreach (var line in r.LineItems)
            {
                if (line.LineType == "GiftCard") LoadGiftCard(NormalizeCode(line.GiftCardCode) ?? throw Fail(422, "invalid_gift_card_code"), line.LineTotal);
                else if (_stock.ContainsKey(line.VariantId)) _stock[line.VariantId] -= line.Quantity;
            }
        }
        foreach (var p in r.Payments)
            if (p.ProcessorReference is { } pi && _intents.TryGetValue(pi, out var intent)) intent.RecordedTransactionId = r.Id;
        var response = new TransactionSyncResponse { Id = r.Id, ReceiptNumber = r.ReceiptNumber, ServerRecordedAt = DateTimeOffset.UtcNow };
        _transactions[r.Id] = (r, response);
        return response;
    }

    /// <summary>Card legs go back through the card processor; gift card and store credit legs load the balance.</summary>
    public RefundSyncResponse PostRefund(TerminalRecord t, RefundSyncRequest r)
    {
        Own(t, r.MerchantId);
        if (_refunds.TryGetValue(r.Id, out var known)) return known;
        TransactionSyncRequest? original = null;
        if (r.OriginalTransactionId is { } originalId)
            original = _transactions.TryGetValue(originalId, out var o) ? o.Request
                : throw Fail(422, "original_transaction_not_found", "The original sale isn't on the server.");
        // All legs are checked before any is paid.
        var intents = r.Payments.Select(p => p.TenderType == "Card" ? CardSource(original, p) : null).ToList();
        foreach (var g in r.Payments.Zip(intents).Where(x => x.Second is not null).GroupBy(x => x.Second!))
            if (g.Sum(x => x.First.Amount) > g.Key.Amount - g.Key.Refunded)
                throw Fail(422, "card_refund_exceeds_payment", "That is more than is left on the card payment.");
        var cards = r.Payments.Select(p => p.TenderType != "GiftCard" ? null
            : p.GiftCardCode is { } code ? NormalizeCode(code) ?? throw Fail(422, "invalid_gift_card_code")
            : _giftCards.Values.FirstOrDefault(c => c.Id == p.GiftCardId)?.Code ?? throw Fail(422, "gift_card_not_found")).ToList();
        if (r.Payments.Any(p => p.TenderType == "StoreCredit") && (r.CustomerId is null || !_customers.ContainsKey(r.CustomerId)))
            throw Fail(422, "customer_not_found", "Store credit needs a customer the server knows.");

        var results = new List<RefundPaymentResultDto>();
        for (var i = 0; i < r.Payments.Count; i++)
        {
            var p = r.Payments[i];
            var (status, reference) = (p.Status, p.ProcessorReference);
            if (intents[i] is { } intent)
            {
                intent.Refunded += p.Amount;
                (status, reference) = ("Captured", "re_" + Ulid.NewUlid());
            }
            else if (!r.IsTrainingMode && cards[i] is { } code) LoadGiftCard(code, p.Amount);
            else if (!r.IsTrainingMode && p.TenderType == "StoreCredit") _storeCredit[r.CustomerId!] += p.Amount;
            results.Add(new RefundPaymentResultDto { Id = p.Id, TenderType = p.TenderType, Amount = p.Amount, Status = status, ProcessorReference = reference });
        }
        if (!r.IsTrainingMode)
            foreach (var line in r.LineItems.Where(l => l.Restocked && _stock.ContainsKey(l.VariantId)))
                _stock[line.VariantId] += line.Quantity;
        return _refunds[r.Id] = new RefundSyncResponse
        {
            Id = r.Id, RefundNumber = r.RefundNumber, ServerRecordedAt = DateTimeOffset.UtcNow, Payments = results,
        };
    }

    public ShiftSyncResponse PostShift(TerminalRecord t, ShiftSyncRequest r)
    {
        Own(t, r.MerchantId);
        // A late copy of a shift that is closed here does not reopen it.
        if (!(_shifts.TryGetValue(r.Id, out var stored) && stored.ClosedAt is not null && r.ClosedAt is null)) _shifts[r.Id] = r;
        return new ShiftSyncResponse { Id = r.Id, ServerRecordedAt = DateTimeOffset.UtcNow };
    }

    // ---- Customers, punches, audit, e-mail ----

    public CustomerSnapshot PostCustomer(TerminalRecord t, CustomerUpsertRequest r)
    {
        Own(t, r.MerchantId);
        if (!CustomerId.TryParse(r.Id, out _)) throw Fail(422, "invalid_request", "The customer id isn't a customer id.");
        return UpsertCustomer(r);
    }

    public object PostPunch(TerminalRecord t, TimePunchRequest r)
    {
        Own(t, r.MerchantId);
        if (!PunchTypes.Contains(r.Type)) throw Fail(422, "invalid_punch_type", "Type is ClockIn, ClockOut, BreakStart or BreakEnd.");
        if (_staff.All(s => s.Id != r.EmployeeId)) throw Fail(422, "employee_not_found");
        if (_punches.All(p => p.Id != r.Id)) _punches.Add(r);
        return new { r.Id };
    }

    /// <summary>The latest punch by time decides, as on the till.</summary>
    public TimePunchStatus PunchStatus(TerminalRecord t, string? employeeId)
    {
        if (string.IsNullOrEmpty(employeeId)) throw Fail(400, "invalid_request", "employeeId is required.");
        var last = _punches.Where(p => p.EmployeeId == employeeId && p.MerchantId == t.MerchantId).MaxBy(p => p.OccurredAt);
        var state = last?.Type switch { "ClockIn" or "BreakEnd" => "clocked_in", "BreakStart" => "on_break", _ => "clocked_out" };
        return new TimePunchStatus(employeeId, state, last?.OccurredAt, last?.Type);
    }

    public object PostAuditEvents(TerminalRecord t, AuditEventBatchRequest r)
    {
        Own(t, r.MerchantId);
        var ids = r.Events.Select(e => e.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null).ToList();
        if (ids.Any(string.IsNullOrEmpty)) throw Fail(422, "invalid_request", "Every event needs an id.");
        var accepted = ids.Zip(r.Events).Count(e => _auditEvents.TryAdd(e.First!, e.Second.Clone()));
        return new { accepted, duplicates = r.Events.Count - accepted };
    }

    /// <summary>The e-mail provider stand-in: the message is recorded, not sent.</summary>
    public ReceiptEmailResponse SendReceiptEmail(TerminalRecord t, ReceiptEmailRequest r)
    {
        Own(t, r.MerchantId);
        if (string.IsNullOrEmpty(r.TransactionId) == string.IsNullOrEmpty(r.RefundId))
            throw Fail(422, "invalid_request", "Name exactly one of transactionId and refundId.");
        if (!r.ToEmail.Contains('@')) throw Fail(422, "invalid_email", "That isn't an e-mail address.");
        _emails.Add(r);
        return new ReceiptEmailResponse { Status = "queued", ProviderMessageId = "msg_" + Ulid.NewUlid(), ReceiptKind = r.RefundId is null ? "sale" : "refund" };
    }

    // ---- Card processor and reader stand-in ----

    public PaymentStatusResponse StartPayment(TerminalRecord t, PaymentStartRequest r)
    {
        Own(t, r.MerchantId);
        if (r.AmountMinor <= 0) throw Fail(422, "invalid_amount", "The amount must be above zero.");
        var intent = new Intent { Id = "pi_" + Ulid.NewUlid(), MerchantId = t.MerchantId, Amount = r.AmountMinor, Currency = r.Currency, Created = DateTimeOffset.UtcNow };
        _intents[intent.Id] = intent;
        return intent.Answer();
    }

    public PaymentStatusResponse PaymentStatus(TerminalRecord t, string id) => FindIntent(t, id).Answer();

    /// <summary>Works until the card is read; after that the answer is 409 with the succeeded status.</summary>
    public PaymentStatusResponse CancelPayment(TerminalRecord t, string id)
    {
        var intent = FindIntent(t, id);
        if (intent.Answer() is { Status: "succeeded" } read) throw new ApiException(409, read);
        intent.Status = "canceled";
        return intent.Answer();
    }

    // ---- Gift cards, store credit and holds ----

    public GiftCardBalance LookupGiftCard(TerminalRecord t, string code)
    {
        var card = FindCard(code);
        return new GiftCardBalance(card.Id, card.Code[^4..], "Active", card.Balance, card.Balance - Held(card.Code), _currency);
    }

    public TenderHold HoldGiftCard(TerminalRecord t, GiftCardHoldRequest r)
    {
        Own(t, r.MerchantId);
        var card = FindCard(r.Code);
        return NewHold("GiftCard", card.Code, r.AmountMinor, card.Balance, card.Id, card.Code[^4..], null);
    }

    public StoreCreditBalance StoreCredit(TerminalRecord t, string customerId)
    {
        var balance = CreditOf(customerId);
        return new StoreCreditBalance(customerId, balance, balance - Held(customerId), _currency);
    }

    public TenderHold HoldStoreCredit(TerminalRecord t, StoreCreditHoldRequest r)
    {
        Own(t, r.MerchantId);
        return NewHold("StoreCredit", r.CustomerId, r.AmountMinor, CreditOf(r.CustomerId), null, null, r.CustomerId);
    }

    public object ReleaseHold(TerminalRecord t, string id)
    {
        if (!_holds.TryGetValue(id, out var hold)) throw Fail(404, "hold_not_found");
        if (hold.State == "consumed") throw Fail(409, "hold_consumed", "A sale has already used this hold.");
        hold.State = "released";
        return new { holdId = id, status = hold.State };
    }

    // ---- Helpers ----

    private NamedRef Merchant => new(MerchantId, _store.MerchantName);

    private NamedRef Location => new(LocationId, _store.LocationName);

    private static TerminalRef Ref(TerminalRecord t) => new(t.Id, t.Name, t.Number);

    private SubscriptionDto Subscription(string merchantId) => new(IsSubscriptionActive(merchantId) ? "active" : "inactive", null, _planId);

    private static void Own(TerminalRecord t, string? merchantId)
    {
        if (merchantId != t.MerchantId) throw Fail(422, "merchant_mismatch", "This terminal belongs to another merchant.");
    }

    private static CatalogChange Change(string type, string id) => new() { Type = type, EntityId = id, OccurredAt = DateTimeOffset.UtcNow };

    /// <summary>Keeps the latest change of each entity under the next change sequence.</summary>
    private void Publish(CatalogChange change) => _catalog[change.Type + " " + change.EntityId] = (++_sequence, change);

    private void PublishEmployee(Staff s) => Publish(Change("Employee", s.Id) with
    {
        Employee = new EmployeeSnapshot
        {
            Id = s.Id, DisplayName = s.DisplayName, Role = s.Role, IsActive = s.IsActive, PinHash = s.PinHash, PinSalt = s.PinSalt,
            UpdatedAt = DateTimeOffset.UtcNow,
        },
    });

    private CustomerSnapshot UpsertCustomer(CustomerUpsertRequest r)
    {
        var name = string.Join(' ', new[] { r.FirstName, r.LastName }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var customer = new CustomerSnapshot
        {
            Id = r.Id, DisplayName = name.Length > 0 ? name : r.Email ?? r.Phone ?? "Customer",
            FirstName = r.FirstName!, LastName = r.LastName!, Email = r.Email!, Phone = r.Phone!, UpdatedAt = DateTimeOffset.UtcNow,
        };
        _customers[r.Id] = customer;
        _storeCredit.TryAdd(r.Id, 0);
        Publish(Change("Customer", r.Id) with { Customer = customer });
        return customer;
    }

    private long CreditOf(string customerId) =>
        _customers.ContainsKey(customerId) ? _storeCredit[customerId] : throw Fail(404, "customer_not_found");

    /// <summary>Uppercase without spaces and hyphens, 8 to 32 letters and digits, as the till's rule.</summary>
    private static string? NormalizeCode(string? code)
    {
        var normalized = new string((code ?? "").Where(c => c is not (' ' or '-')).Select(char.ToUpperInvariant).ToArray());
        return normalized.Length is >= 8 and <= 32 && normalized.All(char.IsAsciiLetterOrDigit) ? normalized : null;
    }

    private GiftCard FindCard(string? code)
    {
        var normalized = NormalizeCode(code) ?? throw Fail(422, "invalid_gift_card_code");
        var card = _giftCards.GetValueOrDefault(normalized) ?? throw Fail(404, "gift_card_not_found");
        return card.IsActive ? card : throw Fail(422, "gift_card_inactive");
    }

    /// <summary>Loads a gift card, issuing it first when the code is new.</summary>
    private void LoadGiftCard(string code, long amount)
    {
        if (!_giftCards.TryGetValue(code, out var card))
            _giftCards[code] = card = new GiftCard { Id = GiftCardId.New().ToString(), Code = code };
        card.Balance += amount;
    }

    private long Held(string key) =>
        _holds.Values.Where(h => h.Key == key && h.State == "active" && h.ExpiresAt > DateTimeOffset.UtcNow).Sum(h => h.Amount);

    private TenderHold NewHold(string kind, string key, long amount, long balance, string? cardId, string? last4, string? customerId)
    {
        if (amount <= 0) throw Fail(422, "invalid_amount", "The amount must be above zero.");
        var available = balance - Held(key);
        if (amount > available) throw Fail(409, "insufficient_balance", $"Only {Math.Max(available, 0)} is available.", Math.Max(available, 0));
        var hold = new Hold { Id = TenderHoldId.New().ToString(), Kind = kind, Key = key, Amount = amount, ExpiresAt = DateTimeOffset.UtcNow + HoldLifetime };
        _holds[hold.Id] = hold;
        return new TenderHold(hold.Id, kind, cardId, last4, customerId, amount, balance, available - amount, _currency, hold.ExpiresAt);
    }

    /// <summary>A hold a sale may use: still active (an expired one still counts) and covering the amount.</summary>
    private Hold OpenHold(string id, long amount)
    {
        var hold = _holds.GetValueOrDefault(id) ?? throw Fail(422, "hold_not_found", "The server has no such hold.");
        if (hold.State != "active") throw Fail(422, "hold_" + hold.State, $"The hold was {hold.State}.");
        return amount <= hold.Amount ? hold : throw Fail(422, "hold_exceeded", "The payment is larger than its hold.");
    }

    private Intent FindIntent(TerminalRecord t, string id)
    {
        var intent = _intents.GetValueOrDefault(id);
        return intent is not null && intent.MerchantId == t.MerchantId ? intent : throw Fail(404, "payment_not_found");
    }

    /// <summary>The original sale's card payment a card refund leg goes back to.</summary>
    private Intent CardSource(TransactionSyncRequest? original, RefundPaymentDto leg)
    {
        var paid = original?.Payments.FirstOrDefault(p => p.Id == leg.OriginalPaymentId);
        return paid?.ProcessorReference is { } pi && _intents.TryGetValue(pi, out var intent) && intent.Answer().Status == "succeeded"
            ? intent
            : throw Fail(422, "card_refund_unavailable", "The original card payment can't take a refund.");
    }

    private static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public sealed class TerminalRecord
    {
        public required string Id { get; init; }
        public required string MerchantId { get; init; }
        public required string LocationId { get; init; }
        public required string DeviceId { get; init; }
        public required string Name { get; init; }
        public int Number { get; init; }
        public string Credential { get; set; } = "";
        public bool Revoked { get; set; }
    }

    private sealed class Staff
    {
        public required string Id { get; init; }
        public required string DisplayName { get; init; }
        public required string Role { get; init; }
        public bool IsActive { get; init; } = true;
        public required string PinHash { get; set; }
        public required string PinSalt { get; set; }
        public string? Account { get; init; }
    }

    private sealed class GiftCard
    {
        public required string Id { get; init; }
        public required string Code { get; init; }
        public long Balance { get; set; }
        public bool IsActive { get; init; } = true;
    }

    private sealed class Hold
    {
        public required string Id { get; init; }
        public required string Kind { get; init; }
        public required string Key { get; init; }
        public long Amount { get; init; }
        public DateTimeOffset ExpiresAt { get; init; }
        public string State { get; set; } = "active";
    }

    /// <summary>A card payment intent; the stand-in reader reads the card once ReaderDelay has passed.</summary>
    private sealed class Intent
    {
        public required string Id { get; init; }
        public required string MerchantId { get; init; }
        public long Amount { get; init; }
        public required string Currency { get; init; }
        public DateTimeOffset Created { get; init; }
        public string Status { get; set; } = "requires_payment_method";
        public long Refunded { get; set; }
        public string? RecordedTransactionId { get; set; }

        public PaymentStatusResponse Answer()
        {
            if (Status == "requires_payment_method" && DateTimeOffset.UtcNow - Created >= ReaderDelay) Status = "succeeded";
            var read = Status == "succeeded";
            return new PaymentStatusResponse
            {
                PaymentIntentId = Id, Status = Status, AmountMinor = Amount, Currency = Currency, RecordedTransactionId = RecordedTransactionId,
                CardBrand = read ? "Visa" : null, CardLast4 = read ? "4242" : null, EntryMethod = read ? "Contactless" : null,
            };
        }
    }
}
