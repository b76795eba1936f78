namespace Oblatix.ManicTime.Shared.Diagnostics;

/// <summary>What the server is and runs on, for the logs sent with a support request.</summary>
public record DiagnosticsReport(string ApplicationVersion, string OperatingSystem, string Runtime, string DataDir, string ReportsDatabase, int UserCount, int TimelineCount);
