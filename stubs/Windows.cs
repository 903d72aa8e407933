// Stand-in for the Windows APIs that src/ uses, working in one process.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    public class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Unknown
    }

    public class AppServiceRequest
    {
        public ValueSet Message { get; set; }
    }

    public class AppServiceRequestReceivedEventArgs
    {
        public AppServiceRequest Request { get; set; }
    }

    public class AppServiceConnection : IDisposable
    {
        private AppServiceConnection _otherEnd;

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
        public event TypedEventHandler<AppServiceConnection, object> ServiceClosed;

        // Not in the real API: two connections joined to each other.
        public static (AppServiceConnection, AppServiceConnection) CreatePair()
        {
            var first = new AppServiceConnection();
            first._otherEnd = new AppServiceConnection { _otherEnd = first };
            return (first, first._otherEnd);
        }

        public Task SendMessageAsync(ValueSet message)
        {
            // Runs the other end's handlers synchronously before returning; the real call crosses
            // processes and yields a response.
            _otherEnd.RequestReceived?.Invoke(_otherEnd, new AppServiceRequestReceivedEventArgs { Request = new AppServiceRequest { Message = message } });
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _otherEnd.ServiceClosed?.Invoke(_otherEnd, null);
        }
    }
}

namespace Windows.Storage
{
    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; } = new StorageFolder();
    }

    public class StorageFolder
    {
        /// <summary>
        /// The real folder is the app's own local data folder, not LOCAL_FOLDER or the temp path.
        /// </summary>
        public string Path => Environment.GetEnvironmentVariable("LOCAL_FOLDER") ?? System.IO.Path.GetTempPath();
    }
}
