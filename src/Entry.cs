/*
 * A background app service that, on an encrypted request, runs an installer under the app's local
 * data folder and sends its exit code back to the caller. The constructor registers request and
 * close handlers on the inherited connection. Each request is decrypted with the private key and
 * compared against one command string, with a semaphore letting one request run at a time. The
 * payload is resolved as a path inside the local folder before launch, and the reply is encrypted
 * with the public key.
 */
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace MIRIVO.Bg.Updater
{
    public class Entry : BaseEntry, IBackgroundAppService
    {
        /// <summary>
        ///  Semaphore for app service synchronization.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _locker = new System.Threading.SemaphoreSlim(1, 1);

        public Entry(object initObj) : base(initObj)
        {
            try
            {
                //Register event handlers
                BgLoggingHelper.Log("MIRIVO.Bg.Updater loading");

                _connection.AddCloseConnectionHandler(ConnectionCloseHandler);
                _connection.AddRequestHandler(ReceivedRequestHandler);

                BgLoggingHelper.Log("MIRIVO.Bg.Updater loaded");
            }
            catch (Exception error)
            {
                BgLoggingHelper.Log($"{error}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Handles a message request from a foreground caller.
        /// </summary>
        /// <param name="sender">App service that sent the request.</param>
        /// <param name="args">The details of the request.</param>
        public async void ReceivedRequestHandler(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // Awaited before the try, so the finally releases only a slot this call actually took.
            await _locker.WaitAsync();

            try
            {
                // Key carries the command name and Value the relative installer path.
                var decryptData = CryptographyHelper.DecryptCommand(args.Request.Message, _privateKey);

                string command = decryptData.Key;
                string data = decryptData.Value;

                // Any other command is ignored and gets no reply.
                if (command == "Updater.DownloadHPCommandCenterSDK")
                {
                    //Updater.DownloadHPCommandCenterSDK
                    BgLoggingHelper.Log("DownloadHPCommandCenterSDK Start");

                    try
                    {
                        using Process updateProcess = new Process();
                        updateProcess.StartInfo.FileName = ResolveLocalFilePath(data);

                        updateProcess.Start();
                        // Blocks while the installer runs and keeps holding the lock, so later
                        // requests queue behind it.
                        updateProcess.WaitForExit();

                        BgLoggingHelper.Log($"Update process done: {updateProcess.ExitCode == 0}");

                        // Fire-and-forget, so a failed send is never observed here.
                        _ = SendNotifyUI(updateProcess.ExitCode.ToString());
                    }
                    catch (Exception ex)
                    {
                        // Covers a rejected path too, and no reply goes to the caller then.
                        BgLoggingHelper.Log("updateProcess error " + ex.Message, LoggingLevel.Error);
                    }

                    BgLoggingHelper.Log("DownloadHPCommandCenterSDK End");
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log("ReceivedRequestHandler error " + ex.Message, LoggingLevel.Error);
            }
            finally
            {
                _locker.Release();
            }
        }

        private static string ResolveLocalFilePath(string relativePath)
        {
            // Trimming lets one appended separator give exactly one between folder and path.
            string localFolder = Path.GetFullPath(ApplicationData.Current.LocalFolder.Path).TrimEnd(Path.DirectorySeparatorChar);
            // GetFullPath collapses "..": with folder C:\L, "..\x.exe" becomes C:\x.exe and fails
            // the check below.
            string fullPath = Path.GetFullPath(localFolder + Path.DirectorySeparatorChar + relativePath);

            // The trailing separator stops a sibling such as C:\L2 from passing as C:\L.
            if (!fullPath.StartsWith(localFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Installer path is outside the local folder.");
            }

            return fullPath;
        }

        public async Task SendNotifyUI(string response)
        {
            await _connection.AppServiceConnection.SendMessageAsync(CryptographyHelper.EncryptCommand("Updater.DownloadHPCommandCenterSDKReponse", response, _publicKey));
        }

        /// <summary>
        /// Handles the closing of the app service connection.
        /// </summary>
        /// <param name="status">The status of the closed connection.</param>
        public void ConnectionCloseHandler(AppServiceConnectionStatus status)
        {
            // Only records the status for the base class.
            _connectionStatus = status;
        }
    }
}
