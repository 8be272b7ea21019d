/*
 * Declared members only: two start calls returning ints, and checks by pid or for any.
 */
namespace MideNix
{
    public interface IOnlineGame
    {
        int StartCity(bool tour, string username, string grant);
        int StartSport(string module, string startup);
        bool Running(int pid);
        bool AnyRunning();
    }
}
