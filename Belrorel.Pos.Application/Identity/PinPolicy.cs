/*
 * Checks a proposed PIN against shape and strength rules in a fixed order, returning the message
 * of the first rule it breaks, or null when it breaks none. Shape is checked first, so the later
 * checks can assume 4 to 6 ASCII digits.
 */
using System.Diagnostics.CodeAnalysis;

namespace Belrorel.Pos.Application.Identity;

/// <summary>
/// PIN shape + strength rules, meant for where a PIN is created or changed.
///
/// Shape: 4-6 digits.
/// Strength: rejects repeated-digit, simple-ascending/descending-sequence, and
/// common-PIN choices. This is a convenience against casual guesses,
/// not a cryptographic control.
/// </summary>
public static class PinPolicy
{
	public const int MinLength = 4;
	public const int MaxLength = 6;

	/// <summary>Patterns a human picks under counter pressure; checked whole-PIN only.</summary>
	private static readonly HashSet<string> CommonPins = new(StringComparer.Ordinal)
	{
		"1212", "7777", "1004", "2000", "6969", "2580",
		"0852", // middle column of the keypad
		"1122", "1313", "4545",
		"121212", "123123", "112233", "654321", "696969", "159753",
	};

	/// <summary>True when the PIN has the allowed shape (4-6 ASCII digits).</summary>
	public static bool IsWellFormed([NotNullWhen(true)] string? pin)
		=> pin is { Length: >= MinLength and <= MaxLength }
			&& pin.All(c => c is >= '0' and <= '9');

	/// <summary>
	/// Why a PIN is not acceptable under the shape + strength rules, or null when it is
	/// acceptable. The message is UI-ready English and says what to do.
	/// </summary>
	public static string? Validate(string pin)
	{
		if (!IsWellFormed(pin)) return $"PIN must be {MinLength}-{MaxLength} digits.";

		// A single distinct character means every digit is the same, as in 0000 or 999999.
		if (pin.Distinct().Count() == 1) return "PIN must not repeat a single digit.";

		// A step of +1 catches 1234 or 456789, and a step of -1 catches 4321. There is no
		// wraparound, so 7890 passes this check because '0' minus '9' is -9.
		if (IsSequential(pin, 1) || IsSequential(pin, -1)) return "PIN must not be a sequence of consecutive digits.";

		if (CommonPins.Contains(pin)) return "PIN is too common; choose a less predictable one.";

		return null;
	}

	/// <summary>
	/// Subtracts the character codes of neighbouring digits. Because shape was checked first, each
	/// difference equals the difference of the digit values, and any one mismatch ends the check.
	/// </summary>
	private static bool IsSequential(string pin, int step)
	{
		for (int i = 1; i < pin.Length; i++)
			if (pin[i] - pin[i - 1] != step) return false;
		return true;
	}
}
