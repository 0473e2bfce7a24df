/*
 * Turns a PIN into a Base64 hash and Base64 salt for storage, and later checks a candidate PIN by
 * re-deriving it with the stored salt. Hash and Verify both go through Derive.
 */
using System.Security.Cryptography;
using System.Text;

namespace Belrorel.Pos.Application.Identity;

/// <summary>
/// Hashes employee PINs with PBKDF2-SHA256 and a per-employee salt. A PIN is only a few digits, so the
/// keyspace is small; the salt + iteration count are what deter an offline brute force if the
/// stored hashes leak.
/// </summary>
public static class PinHasher
{
	private const int SaltBytes = 16;
	private const int HashBytes = 32;
	/// <summary>
	/// Changing Iterations, HashBytes or the hash algorithm changes every derived value, so hashes
	/// stored earlier would no longer verify.
	/// </summary>
	private const int Iterations = 100_000;

	/// <summary>Generates a random salt and returns the Base64 hash + Base64 salt to store.</summary>
	public static (string Hash, string Salt) Hash(string pin)
	{
		ArgumentException.ThrowIfNullOrEmpty(pin);
		var salt = RandomNumberGenerator.GetBytes(SaltBytes);
		return (Convert.ToBase64String(Derive(pin, salt)), Convert.ToBase64String(salt));
	}

	/// <summary>True when <paramref name="pin"/> matches the stored hash/salt pair (constant-time compare).</summary>
	public static bool Verify(string pin, string hash, string salt)
	{
		// Missing inputs return false rather than throwing, unlike Hash.
		if (string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return false;

		byte[] saltBytes;
		// A salt that is not valid Base64 also yields false instead of an exception.
		try { saltBytes = Convert.FromBase64String(salt); }
		catch (FormatException) { return false; }

		var candidate = Convert.ToBase64String(Derive(pin, saltBytes));
		// Both sides are compared as the UTF-8 bytes of their Base64 text. FixedTimeEquals returns
		// false at once on a length mismatch but otherwise does not stop at the first differing
		// byte.
		return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(candidate), Encoding.UTF8.GetBytes(hash));
	}

	private static byte[] Derive(string pin, byte[] salt)
		=> Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
}
