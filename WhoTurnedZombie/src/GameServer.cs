using System;

namespace WhoTurnedZombie
{
    // One entry of the server list: a name the player chose and the address behind it.
    public class GameServer
    {
        public string Name { get; set; }
        public string Url { get; set; }

        // The address as the list shows it. A friend's address is kept off the screen:
        // only its scheme and port stay, so the host never appears in a stream or a screenshot.
        public string DisplayUrl()
        {
            if (GamePaths.Normalize(Url) == "local") return "This PC";
            Uri u;
            if (!Uri.TryCreate(GamePaths.Normalize(Url), UriKind.Absolute, out u)) return "address hidden";
            return u.Scheme + "://••••••" + (u.IsDefaultPort ? "" : ":" + u.Port);
        }
    }
}
