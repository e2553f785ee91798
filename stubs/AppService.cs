// Stand-in for Windows' app-service channel (Windows.ApplicationModel.AppService and the bits of
// Windows.Foundation it needs), which this platform lacks. Both ends live in one process: the front
// end's SendMessageAsync raises RequestReceived and hands back what the handler sent with SendResponseAsync.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public sealed class AsyncOperation<TResult>
    {
        // The operation has completed when it is handed back, so a handler runs as soon as it is added.
        public event Action Completed { add { value(); } remove { } }
    }
}

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object> { }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus { Success, AppServiceUnavailable }

    public enum AppServiceResponseStatus { Success }

    public sealed class AppServiceClosedEventArgs { }

    public sealed class AppServiceResponse
    {
        public ValueSet Message { get; internal set; }
    }

    public sealed class AppServiceRequest
    {
        internal AppServiceRequest(ValueSet message) { Message = message; }

        public ValueSet Message { get; }
        internal ValueSet Response { get; private set; }

        public AsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            Response = message;
            return new AsyncOperation<AppServiceResponseStatus>();
        }
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request) { Request = request; }

        public AppServiceRequest Request { get; }
    }

    public sealed class AppServiceConnection : IDisposable
    {
        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            var request = new AppServiceRequest(message);
            RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(request));
            return Task.FromResult(new AppServiceResponse { Message = request.Response });
        }

        public void Dispose() => ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
    }
}
