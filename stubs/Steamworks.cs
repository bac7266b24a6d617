// Stand-in for Steamworks.NET: the SteamID of the user the client was started as (set by the host).
namespace Steamworks
{
    public struct CSteamID(ulong id)
    {
        public ulong m_SteamID = id;
        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamUser
    {
        /// <summary>Stand-in only: the host sets the SteamID it was started with.</summary>
        public static CSteamID SteamID;
        public static CSteamID GetSteamID() => SteamID;
    }
}
