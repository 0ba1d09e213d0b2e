// Stand-in for Steamworks.NET: lobby ids, and lobby data kept in memory instead of on Steam's servers.
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) => m_SteamID = id;
        public bool IsValid() => m_SteamID != 0;
    }

    public static class SteamMatchmaking
    {
        static readonly Dictionary<(ulong, string), string> data = new();

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            data[(steamIDLobby.m_SteamID, pchKey)] = pchValue;
            return true;
        }

        // A key never set reads as "".
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            data.GetValueOrDefault((steamIDLobby.m_SteamID, pchKey), "");
    }
}
