/*
 * Pairs an environment id with a visibility string, both fixed at construction.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

public class EnvironmentDisplayItem
{
    public EnvironmentDisplayItem(string environmentId, string visibility)
    {
        EnvironmentId = environmentId;
        Visibility = visibility;
    }

    public string EnvironmentId { get; }

    public string Visibility { get; }
}
