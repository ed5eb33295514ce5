// Stand-in for MagicOnion's service and streaming hub interfaces (IService, IStreamingHub), written for this project.
using System.Threading.Tasks;

namespace MagicOnion
{
    public interface IService<TSelf> where TSelf : IService<TSelf>
    {
    }

    public interface IStreamingHub<TSelf, TReceiver> where TSelf : IStreamingHub<TSelf, TReceiver>
    {
        // A view of the hub whose calls send without waiting for the server's answer.
        TSelf FireAndForget();
        Task DisposeAsync();
        Task WaitForDisconnect();
    }
}
