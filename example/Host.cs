/*
 * Runs the background side and a foreground caller in one process: an Entry is built on one end of
 * a joined connection pair, and the foreground sends it an encrypted command and prints each
 * decrypted reply.
 */
#:project ../src/Updater.csproj
// The start: does the background host's part, then asks as the foreground app.
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.Updater;
using System.Security.Cryptography;
using Windows.ApplicationModel.AppService;

RSA background = RSA.Create(), foreground = RSA.Create();
var (backgroundEnd, foregroundEnd) = AppServiceConnection.CreatePair();
new Entry(new BgConnection { AppServiceConnection = backgroundEnd, PrivateKey = background.ToXmlString(true), PublicKey = foreground.ToXmlString(false) });
foregroundEnd.RequestReceived += (sender, reply) => Console.WriteLine(CryptographyHelper.DecryptCommand(reply.Request.Message, foreground.ToXmlString(true)));
string command = args.Length > 1 ? args[1] : "Updater.DownloadHPCommandCenterSDK";
// args[0] is read unconditionally, so at least one argument is required.
await foregroundEnd.SendMessageAsync(CryptographyHelper.EncryptCommand(command, args[0], background.ToXmlString(false)));
