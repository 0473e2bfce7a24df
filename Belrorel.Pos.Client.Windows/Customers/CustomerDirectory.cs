/*
 * Searches and enrols the current merchant's customers using only the local database. SearchAsync
 * and FindAsync read untracked rows, so callers get snapshots the context does not hold on to.
 * CreateAsync cleans and checks the cashier's input, then builds both the entity and a separate
 * upsert request. It adds the customer and a pending outbox entry, and writes them in a single
 * SaveChangesAsync. The merchant is read from the shared session state on every call, so a
 * directory always follows whichever merchant is current.
 */
using Microsoft.EntityFrameworkCore;
using Belrorel.Pos.Client.Windows.Auth;
using Belrorel.Pos.Client.Windows.Persistence;
using Belrorel.Pos.Client.Windows.Sales;
using Belrorel.Pos.Client.Windows.Sync;
using Belrorel.Pos.Contracts.Customers;
using Belrorel.Pos.Domain.Customers;
using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Client.Windows.Customers;

/// <summary>
/// Local customer search and manual enrolment. Reads SQLite and never makes a network call, so
/// a sale can always carry a customer. A customer enrolled here is queued in the outbox for
/// sync and carries a ULID.
/// </summary>
public sealed class CustomerDirectory
{
    /// <summary>
    /// Caps both the recent list and the filtered matches, so a broad term such as "a" never
    /// returns more than 20 rows.
    /// </summary>
    public const int MaxResults = 20;

    private readonly ClientDbContext _db;
    private readonly SessionState _session;

    public CustomerDirectory(ClientDbContext db, SessionState session)
    {
        _db = db;
        _session = session;
    }

    /// <summary>Matches name, company, phone and email on this merchant only.</summary>
    public async Task<IReadOnlyList<Customer>> SearchAsync(string? term, CancellationToken cancellationToken = default)
    {
        var merchantId = _session.CurrentMerchant.Id;
        var query = _db.Customers.AsNoTracking().Where(c => c.MerchantId == merchantId);

        // The term is trimmed and lowercased once here, and the query lowercases each text column,
        // so " Smith " finds "Alice SMITH"; a null or whitespace term takes the recent-customers
        // branch instead.
        var needle = term?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(needle))
        {
            // With no term, the most recently updated customers come first.
            return await query.OrderByDescending(c => c.UpdatedAt).Take(MaxResults).ToListAsync(cancellationToken);
        }

        // Phone is compared without lowercasing, so the term matches its digits and symbols as
        // stored; results are sorted by display name.
        return await query
            .Where(c => c.DisplayName.ToLower().Contains(needle)
                        || (c.Email != null && c.Email.ToLower().Contains(needle))
                        || (c.Phone != null && c.Phone.Contains(needle))
                        || (c.CompanyName != null && c.CompanyName.ToLower().Contains(needle)))
            .OrderBy(c => c.DisplayName)
            .Take(MaxResults)
            .ToListAsync(cancellationToken);
    }

    public Task<Customer?> FindAsync(CustomerId id, CancellationToken cancellationToken = default) =>
        _db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

    /// <summary>Enrols a customer locally and queues it for sync, or returns an error message.</summary>
    public async Task<(Customer? Customer, string? Error)> CreateAsync(
        string? firstName,
        string? lastName,
        string? phone,
        string? email,
        CancellationToken cancellationToken = default)
    {
        var first = Clean(firstName);
        var last = Clean(lastName);
        var cleanPhone = Clean(phone);
        var mail = Clean(email);
        // The display name falls back from the joined names to the email, then the phone: first
        // "Ann" with no last name gives "Ann", and a phone alone gives the phone itself.
        var displayName = Clean(string.Join(' ', new[] { first, last }.Where(n => n is not null)))
            ?? mail ?? cleanPhone;
        if (displayName is null)
        {
            return (null, "Enter a name, phone or email.");
        }
        if (mail is not null && !System.Net.Mail.MailAddress.TryCreate(mail, out _))
        {
            return (null, "That email address doesn't look right.");
        }
        // Lengths are checked after trimming, on the cleaned values.
        if (new[] { first, last, cleanPhone }.Any(v => v is { Length: > 100 }) || mail is { Length: > 254 })
        {
            return (null, "Names and phone are at most 100 characters.");
        }

        var now = DateTimeOffset.UtcNow;
        var merchantId = _session.CurrentMerchant.Id;
        var customer = new Customer
        {
            Id = CustomerId.New(),
            MerchantId = merchantId,
            DisplayName = displayName,
            FirstName = first,
            LastName = last,
            Phone = cleanPhone,
            Email = mail,
            CreatedAt = now,
            UpdatedAt = now,
        };

        // The wire payload, not the entity.
        var request = new CustomerUpsertRequest
        {
            Id = customer.Id.ToString(),
            MerchantId = merchantId.ToString(),
            FirstName = first,
            LastName = last,
            Phone = cleanPhone,
            Email = mail,
        };
        var idempotencyKey = IdempotencyKey.New();

        _db.Customers.Add(customer);
        var outbox = _db.OutboxEntries;
        // EntityId holds the raw bytes of the customer's ID value, while the payload carries its
        // string form.
        var entry = new OutboxEntry
        {
            Id = SyncOutboxId.New(),
            EntityType = "Customer",
            EntityId = customer.Id.Value.ToByteArray(),
            Operation = "Create",
            Endpoint = "/api/v1/customers",
            Method = "POST",
            Payload = OutboxJson.Serialize(request),
            IdempotencyKey = idempotencyKey,
            Status = OutboxStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now,
            Priority = 0,
            SequenceNumber = await LocalNumbers.NextOutboxSequenceAsync(_db, cancellationToken),
        };
        // Saved in the same SaveChanges as the customer, so both are written or neither is.
        outbox.Add(entry);
        await _db.SaveChangesAsync(cancellationToken);
        // Detaching after the save stops the context tracking this customer, so the returned
        // object is untracked like those from SearchAsync and FindAsync.
        _db.Entry(customer).State = EntityState.Detached;
        return (customer, null);
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, so optional fields are stored as null rather
    /// than as empty strings.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
