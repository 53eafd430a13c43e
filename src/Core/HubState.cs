/*
 * Defines the four connection states: demo, live, offline and logged out.
 */
namespace Obdavel.Scada.Core
{
    public enum HubState { Demo, Live, Offline, LoggedOut }
}
