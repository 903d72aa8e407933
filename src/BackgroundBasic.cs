/*
 * Carries what a background entry needs, a connection plus two RSA keys in XML form, and lets an
 * entry subclass attach handlers for incoming requests and for the service closing.
 */
using System;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;

namespace MIRIVO.Bg.BackgroundBasic
{
    // What the background host hands to each entry as its initObj.
    public class BgConnection
    {
        public AppServiceConnection AppServiceConnection { get; set; }

        // The background's, for what arrives.
        public string PrivateKey { get; set; }

        // The foreground's, for what is sent.
        public string PublicKey { get; set; }

        public void AddRequestHandler(TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> handler)
        {
            AppServiceConnection.RequestReceived += handler;
        }

        public void AddCloseConnectionHandler(Action<AppServiceConnectionStatus> handler)
        {
            // Whatever the close event carries, the handler is always given Unknown as the status.
            AppServiceConnection.ServiceClosed += (sender, args) => handler(AppServiceConnectionStatus.Unknown);
        }
    }

    public abstract class BaseEntry
    {
        protected BgConnection _connection;
        protected string _privateKey;
        protected string _publicKey;
        protected AppServiceConnectionStatus _connectionStatus;

        protected BaseEntry(object initObj)
        {
            // A null initObj passes the cast but fails on the next line; any other type throws
            // InvalidCastException.
            _connection = (BgConnection)initObj;
            // The keys are copied once here, so later changes to the BgConnection are not seen.
            _privateKey = _connection.PrivateKey;
            _publicKey = _connection.PublicKey;
        }
    }

    public interface IBackgroundAppService
    {
    }
}
