namespace Oblatix.ManicTime.Shared.DatabaseInitialization;

/// <summary>What this start did to one part of a database: its schema version before (null when the part was just created) and after.</summary>
public record DatabaseUpgrade(string ConnectionInfoKey, string Name, int? FromVersion, int ToVersion);
