using Mirror;

namespace BelvaNo;

// A walkie's power state: asked of the server by its holder, and told by the server to every client.
internal struct PowerMsg : NetworkMessage
{
    public uint Walkie;
    public bool On;
}
