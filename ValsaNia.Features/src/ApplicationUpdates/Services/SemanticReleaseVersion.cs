using System.Numerics;
using System.Text.RegularExpressions;

namespace ValsaNia.Features.ApplicationUpdates.Services;

/// <summary>
/// Represents a semantic release version and orders instances by semantic
/// version precedence.
/// </summary>
public sealed class SemanticReleaseVersion : IComparable<SemanticReleaseVersion>
{
	/// <summary>
	/// Accepts only major.minor.patch with optional prerelease and build parts, and rejects leading
	/// zeroes in the core numbers. Build metadata is matched but never captured, so it plays no
	/// part in ordering.
	/// </summary>
	private static readonly Regex Pattern = new(
		@"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z",
		RegexOptions.CultureInvariant,
		TimeSpan.FromSeconds(1)
	);

	/// <summary>
	/// Matches a first prerelease identifier written without a dot, such as beta2, so it can be
	/// split into a word and its number.
	/// </summary>
	private static readonly Regex CompactPrereleasePattern = new(
		@"\A(alpha|beta)(0|[1-9][0-9]*)\z",
		RegexOptions.CultureInvariant,
		TimeSpan.FromSeconds(1)
	);

	/// <summary>
	/// Always holds exactly three entries, major, minor and patch. BigInteger means arbitrarily
	/// long numeric parts cannot overflow.
	/// </summary>
	private readonly BigInteger[] numbers;
	private readonly string[] prerelease;

	private SemanticReleaseVersion(BigInteger[] numbers, string[] prerelease)
	{
		this.numbers = numbers;
		this.prerelease = prerelease;
	}

	/// <summary>
	/// Parses a version that conforms to the Semantic Versioning 2.0.0
	/// specification.
	/// </summary>
	/// <param name="value">The version to parse.</param>
	/// <returns>The parsed semantic version.</returns>
	public static SemanticReleaseVersion Parse(string value)
	{
		ArgumentNullException.ThrowIfNull(value);

		Match match = Pattern.Match(value);
		if (!match.Success)
		{
			throw new FormatException(
				"The release version is not a valid semantic version."
			);
		}

		string[] prerelease = match.Groups[4].Success
			? match.Groups[4].Value.Split('.')
			: [];

		// The regex cannot reject numeric prerelease identifiers with leading zeroes, so this
		// check does it: "01" fails, while "0" and "0a" pass.
		if (prerelease.Any(part => IsNumeric(part) && part.Length > 1 && part[0] == '0'))
		{
			throw new FormatException(
				"Numeric prerelease identifiers must not have leading zeroes."
			);
		}

		if (prerelease.Length > 0)
		{
			// Only the first identifier is split, so 1.0.0-alpha1.2 becomes alpha, 1, 2 and ranks
			// equal to 1.0.0-alpha.1.2.
			Match compact = CompactPrereleasePattern.Match(prerelease[0]);
			if (compact.Success)
			{
				List<string> normalized =
				[
					compact.Groups[1].Value,
					compact.Groups[2].Value
				];
				normalized.AddRange(prerelease.Skip(1));
				prerelease = normalized.ToArray();
			}
		}

		return new SemanticReleaseVersion(
			[
				BigInteger.Parse(match.Groups[1].Value),
				BigInteger.Parse(match.Groups[2].Value),
				BigInteger.Parse(match.Groups[3].Value)
			],
			prerelease
		);
	}

	/// <summary>
	/// Gets the release channel represented by this version.
	/// Short prerelease identifiers are normalized: alpha1 becomes
	/// alpha.1.
	/// </summary>
	public string Channel =>
		this.prerelease.Length > 0 ? this.prerelease[0] : "final";

	/// <summary>
	/// Gets a value indicating whether this version has a prerelease part.
	/// </summary>
	public bool IsPrerelease => this.prerelease.Length > 0;

	/// <summary>Compares this version to another using semantic ordering.</summary>
	/// <param name="other">The version to compare.</param>
	/// <returns>
	/// A negative number when this version has lower precedence, zero when the
	/// versions have equal precedence, or a positive number when this version
	/// has higher precedence.
	/// </returns>
	public int CompareTo(SemanticReleaseVersion? other)
	{
		if (other is null)
		{
			return 1;
		}

		for (int index = 0; index < this.numbers.Length; index++)
		{
			int comparison = this.numbers[index].CompareTo(other.numbers[index]);
			if (comparison != 0)
			{
				return comparison;
			}
		}

		bool thisHasPrerelease = this.prerelease.Length > 0;
		bool otherHasPrerelease = other.prerelease.Length > 0;
		if (!thisHasPrerelease && !otherHasPrerelease)
		{
			return 0;
		}

		// A release without a prerelease part outranks any prerelease of the same core numbers, so
		// 1.0.0 is above 1.0.0-beta.
		if (!thisHasPrerelease)
		{
			return 1;
		}

		if (!otherHasPrerelease)
		{
			return -1;
		}

		int length = Math.Min(this.prerelease.Length, other.prerelease.Length);
		for (int index = 0; index < length; index++)
		{
			string left = this.prerelease[index];
			string right = other.prerelease[index];

			bool leftIsNumeric = IsNumeric(left);
			bool rightIsNumeric = IsNumeric(right);
			int comparison;

			if (leftIsNumeric && rightIsNumeric)
			{
				comparison = BigInteger.Parse(left).CompareTo(BigInteger.Parse(right));
			}
			else if (leftIsNumeric != rightIsNumeric)
			{
				// A numeric identifier always ranks below an alphanumeric one.
				comparison = leftIsNumeric ? -1 : 1;
			}
			else
			{
				// Ordinal comparison keeps the order independent of culture and case rules, so
				// uppercase letters sort before lowercase.
				comparison = string.CompareOrdinal(left, right);
			}

			if (comparison != 0)
			{
				return comparison;
			}
		}

		// When all shared identifiers are equal, the longer list wins: alpha.1 is above alpha.
		return this.prerelease.Length.CompareTo(other.prerelease.Length);
	}

	private static bool IsNumeric(string value)
	{
		return value.All(char.IsAsciiDigit);
	}
}
