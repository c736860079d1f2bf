// Stand-in for the backend server: see StandInServer.
namespace AppControlCenter.StandIn;

public sealed class LeaderboardPart(Outbox outbox)
{
    public void Map(RouteGroupBuilder api)
    {
    }
}
