// Stand-in for the game's API (Vintagestory.API.Server): the server API, players, events and network
// channel, with the members the mod calls. The host in Host/ implements them.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);
    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerWorldAccessor World { get; }
        new IServerNetworkAPI Network { get; }
    }

    public interface IServerWorldAccessor : IWorldAccessor
    {
        new IServerPlayer[] AllOnlinePlayers { get; }
    }

    public interface IServerPlayer : IPlayer { }

    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerNowPlaying;
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        new IServerNetworkChannel RegisterChannel(string channelName);
        IServerNetworkChannel GetChannel(string channelName);
    }

    public interface IServerNetworkChannel : INetworkChannel
    {
        new IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }
}
