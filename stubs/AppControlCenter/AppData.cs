// Stand-in for the backend server: see StandInServer.
namespace AppControlCenter.StandIn;

public sealed class AppDataPart
{
    public void Map(RouteGroupBuilder api)
    {
    }
}
