/*
 * Drives an Entry subclass through the joined connection pair: each test instance gets a fresh
 * temp folder, set as the local folder through LOCAL_FOLDER, holding an installer script that
 * exits with 3, plus a copy one level up. The foreground end decrypts each reply into _replies as
 * "[key, value]" text.
 */
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonLib;
using System.Security.Cryptography;
using Windows.ApplicationModel.AppService;
using Xunit;

namespace MIRIVO.Bg.Updater.Tests
{
    public class EntryTests
    {
        private const string Command = "Updater.DownloadHPCommandCenterSDK";
        /// <summary>
        /// Static: made once and shared by all tests, while _replies and the folder are per
        /// instance.
        /// </summary>
        private static readonly RSA _background = RSA.Create(), _foreground = RSA.Create();
        private readonly List<string> _replies = new();
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName + "/local";
        private readonly AppServiceConnection _foregroundEnd;
        private readonly StatusEntry _entry;

        public EntryTests()
        {
            // One outside too, for a path that leaves the folder.
            Directory.CreateDirectory(_folder);
            foreach (string installer in new[] { _folder + "/setup.sh", _folder + "/../setup.sh" })
            {
                File.WriteAllText(installer, "#!/bin/sh\nexit 3\n");
                // Owner read and execute only; SetUnixFileMode throws on Windows, so these tests
                // need a Unix-like system.
                File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            }
            // Process-wide; the stub reads it on each Path call, so Background.log lands in this
            // folder.
            Environment.SetEnvironmentVariable("LOCAL_FOLDER", _folder);

            AppServiceConnection backgroundEnd;
            (backgroundEnd, _foregroundEnd) = AppServiceConnection.CreatePair();
            _foregroundEnd.RequestReceived += (sender, args) => _replies.Add(CryptographyHelper.DecryptCommand(args.Request.Message, _foreground.ToXmlString(true)).ToString());
            _entry = new StatusEntry(new BgConnection { AppServiceConnection = backgroundEnd, PrivateKey = _background.ToXmlString(true), PublicKey = _foreground.ToXmlString(false) });
        }

        private Task Send(string command, string data, RSA key = null)
        {
            // Passing the foreground key instead yields a message the entry's private key cannot
            // decrypt.
            return _foregroundEnd.SendMessageAsync(CryptographyHelper.EncryptCommand(command, data, (key ?? _background).ToXmlString(false)));
        }

        [Fact]
        public async Task RunsTheInstallerAndRepliesItsExitCode()
        {
            // Expected to resolve to setup.sh inside the folder even though sub does not exist.
            await Send(Command, "sub/../setup.sh");

            Assert.Equal(new[] { "[Updater.DownloadHPCommandCenterSDKReponse, 3]" }, _replies);
        }

        [Theory]
        [InlineData(Command, "../setup.sh")]
        [InlineData("Updater.Other", "setup.sh")]
        public async Task GivesNoReplyOutsideTheLocalFolderOrToAnotherCommand(string command, string data)
        {
            await Send(command, data);

            Assert.Empty(_replies);
        }

        [Fact]
        public async Task LogsAnUnreadableRequestAndAnswersTheNext()
        {
            // Encrypted for the wrong key, this request is expected to be logged as an error and
            // left unanswered.
            await Send(Command, "setup.sh", _foreground);
            await Send(Command, "setup.sh");

            Assert.Contains("Error ReceivedRequestHandler error", File.ReadAllText(_folder + "/Background.log"));
            Assert.Single(_replies);
        }

        [Fact]
        public void ClosingTheForegroundEndReachesTheEntry()
        {
            _foregroundEnd.Dispose();

            Assert.Equal(AppServiceConnectionStatus.Unknown, _entry.Status);
        }

        private class StatusEntry : Entry
        {
            public StatusEntry(object initObj) : base(initObj)
            {
            }

            public AppServiceConnectionStatus Status => _connectionStatus;
        }
    }
}
