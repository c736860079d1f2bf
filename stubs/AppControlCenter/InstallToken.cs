// Stand-in for the backend server: see StandInServer.
namespace AppControlCenter.StandIn;

public sealed class InstallTokenPart
{
    public void Map(RouteGroupBuilder api)
    {
    }
}
