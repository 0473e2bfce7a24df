/*
 * Two interchangeable ISecretStore implementations that store byte arrays by name: one writes
 * DPAPI-protected files under a directory, the other keeps them in a dictionary for the life of
 * the process. In both, Load returns null for an unknown name, Save replaces any existing value,
 * and Delete ignores a name that isn't there.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Belrorel.Pos.Client.Windows.Activation;

/// <summary>
/// The production <see cref="ISecretStore"/>: one DPAPI-protected file per secret.
///
/// <para>Secrets are bound to the operating-system identity of the user account — they are recoverable
/// on this machine only while it is this user. A stolen file, a copied folder, or a reinstall under a
/// different service account all leave them unreadable.</para>
///
/// <para>On an <see cref="OperatingSystem.IsWindows">OS that isn't Windows</see> this isn't supported at
/// all — the project is Windows-only by design. There is deliberately no cross-platform fallback to weaken
/// the guarantee.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : ISecretStore
{
    // Fixed, published constant — DPAPI's optional entropy strengthens binding to this application so
    // another program running as the same user cannot casually read our files. It is not a secret
    // itself; without it the scheme still holds, this is defence in depth.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Belrorel.Pos.Terminal.v1");
    /// <summary>
    /// Each secret is one file in this directory, named by the secret's name.
    /// </summary>
    private readonly string _directory;

    /// <param name="directory">Where the secret files live.</param>
    public DpapiSecretStore(string directory)
        => _directory = directory;

    public byte[]? Load(string name)
    {
        var path = PathFor(name);
        // A missing file is the normal "not saved yet" case, not an error.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Unprotect succeeds only for the same Windows user and the same entropy used in Save;
            // a change to either lands in the catch below.
            return ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException)
        {
            // A file readable only to another identity, a truncated write, or on-disk corruption —
            // surface as "absent" so the caller asks the admin to connect again rather than crash.
            return null;
        }
    }

    public void Save(string name, byte[] data)
    {
        // Creating the directory here means no separate setup step is needed before the first
        // Save.
        Directory.CreateDirectory(_directory);
        var protectedBytes = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

        // Write to a temp file and move it into place, so a crash or power loss mid-write leaves the
        // previous value intact instead of a truncated (and accidentally-unreadable) file.
        var final = PathFor(name);
        var temp = final + ".tmp";
        File.WriteAllBytes(temp, protectedBytes);
        // Moving with overwrite replaces the old file in a single step, so a reader sees either
        // the old bytes or the new ones.
        File.Move(temp, final, overwrite: true);
    }

    public void Delete(string name)
    {
        try
        {
            // File.Delete on a missing file doesn't throw, so deleting an unknown name is already
            // a no-op before the catch.
            File.Delete(PathFor(name));
        }
        catch (IOException)
        {
            // Already gone (or locked for a moment) — removal is idempotent from the caller's view.
        }
    }

    /// <summary>
    /// The name is combined directly into the path, so it has to be a plain file name.
    /// </summary>
    private string PathFor(string name) => Path.Combine(_directory, name);
}

/// <summary>
/// A process-lifetime <see cref="ISecretStore"/> for hosts and tests that have no use for the platform
/// credential store. Credentials are held in memory and dropped when the process exits.
/// </summary>
public sealed class InMemorySecretStore : ISecretStore
{
    /// <summary>
    /// Arrays are stored and returned by reference, so a caller that changes a returned array
    /// changes the stored secret.
    /// </summary>
    private readonly Dictionary<string, byte[]> _items = new();

    public byte[]? Load(string name)
        => _items.TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// Saving an existing name replaces its value.
    /// </summary>
    public void Save(string name, byte[] data)
        => _items[name] = data;

    /// <summary>
    /// Removing an unknown name returns false and does nothing.
    /// </summary>
    public void Delete(string name)
        => _items.Remove(name);
}
