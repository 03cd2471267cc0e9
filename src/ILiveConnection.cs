using System;
using System.Threading;
using System.Threading.Tasks;

namespace MouseMileage
{
    /// <summary>
    /// The live link OnlineClient talks through; Receive returns null when the server closes it.
    /// </summary>
    public interface ILiveConnection : IDisposable
    {
        bool Connected { get; }
        Task Connect(Uri uri, string token, CancellationToken cancellation);
        Task Send(string text, CancellationToken cancellation);
        Task<string> Receive(CancellationToken cancellation);
    }
}
