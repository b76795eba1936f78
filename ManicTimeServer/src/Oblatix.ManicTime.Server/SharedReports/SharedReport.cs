using System.Security.Cryptography;
using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>
/// A report of tag combinations shared through a link (its <see cref="Hash"/>) with people who do not sign in; a row of the
/// SharedReports table, the tag combinations a line each.
/// </summary>
[Table("SharedReports")]
public class SharedReport
{
	[PrimaryKey, Identity]
	public int Id { get; set; }

	/// <summary>The user (id) whose report it is with multitenancy; null for the server's.</summary>
	[Column]
	public string? OwnerId { get; set; }

	[Column, NotNull]
	public string Name { get; set; } = "";

	/// <summary>What the link to it holds.</summary>
	[Column, NotNull]
	public string Hash { get; set; } = "";

	[Column, NotNull]
	public string TagCombinationsValue { get; set; } = "";

	/// <summary>A <see cref="Shared.Reporting.ReportQueries.TagLabelFilterType"/> of the billable label.</summary>
	[Column, NotNull]
	public int BillableFilterType { get; set; }

	[NotColumn]
	public string[] TagCombinations
	{
		// Entries are split on '\n' with empty ones dropped. For example, ["a", "", "b"] is stored
		// as "a\n\nb" and reads back as ["a", "b"]. A combination that contains '\n' comes back as
		// two.
		get => TagCombinationsValue.Split('\n', StringSplitOptions.RemoveEmptyEntries);
		set => TagCombinationsValue = string.Join("\n", value);
	}

	public static SharedReport CreateNew(string? ownerId, string name, string[] tagCombinations, int billableFilterType)
	{
		var report = new SharedReport { OwnerId = ownerId };
		report.Update(name, tagCombinations, billableFilterType);
		// The hash is set on creation, so every new report has a link before its first save.
		report.ResetHash();
		return report;
	}

	public void Update(string name, string[] tagCombinations, int billableFilterType)
	{
		Name = name;
		TagCombinations = tagCombinations;
		BillableFilterType = billableFilterType;
	}

	/// <summary>Gives it a new link: the old one no longer opens it.</summary>
	public void ResetHash()
	{
		// 16 bytes from the cryptographic random generator give 32 lowercase hex characters.
		Hash = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
	}
}
