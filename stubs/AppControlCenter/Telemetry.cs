// Stand-in for the backend server: see StandInServer.
namespace AppControlCenter.StandIn;

public sealed class TelemetryPart
{
    public void Map(RouteGroupBuilder api)
    {
    }
}
