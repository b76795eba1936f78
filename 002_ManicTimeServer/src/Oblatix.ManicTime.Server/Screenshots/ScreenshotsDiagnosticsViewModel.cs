namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// The screenshots a device of a user keeps on the server, as the diagnostics page shows them (DiagnosticsController,
/// DatabaseViewModel). Its members come with the screenshots diagnostics service that makes it; no file reads one yet.
/// </summary>
public class ScreenshotsDiagnosticsViewModel
{
}
