// The maker's common library, as far as the background modules call it.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.Logging;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace MIRIVO.Cross.Logging
{
    public enum LoggingLevel { Information, Error, Critical }
}

namespace MIRIVO.Bg.CommonLib
{
    public static class BgLoggingHelper
    {
        /// <summary>
        /// Writes to standard output with a local timestamp in milliseconds; the level only labels
        /// the line and filters nothing.
        /// </summary>
        public static void Log(string message, LoggingLevel level) =>
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
    }

    /// <summary>The calls the background service makes into a module on system events.</summary>
    public interface IBackgroundAppService
    {
        void ModernStandbySuspend();
        void ModernStandbyResume();
        void PowerStatusChanged();
        void Terminated();
        void UserLock();
        void UserUnlock();
        void UserLogon();
        void UserLogout();
    }

    /// <summary>What the host hands each module: its connection, the module's private key and the front end's public key (RSA XML).</summary>
    public class BackgroundInitObject
    {
        public AppServiceConnection Connection;
        public string PrivateKey;
        public string PublicKey;
    }

    /// <summary>
    /// Lets a module attach handlers without holding the connection itself; handlers are only ever
    /// added, never removed.
    /// </summary>
    public class BackgroundConnection
    {
        private readonly AppServiceConnection _connection;

        public BackgroundConnection(AppServiceConnection connection) { _connection = connection; }

        public void AddRequestHandler(TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> handler) =>
            _connection.RequestReceived += handler;

        /// <summary>
        /// Whatever the reason for the close, the handler always receives AppServiceUnavailable,
        /// and the event's args are discarded.
        /// </summary>
        public void AddCloseConnectionHandler(Action<AppServiceConnectionStatus> handler) =>
            _connection.ServiceClosed += (sender, args) => handler(AppServiceConnectionStatus.AppServiceUnavailable);
    }

    public static class CryptographyHelper
    {
        /// <summary>
        /// Command and value are encrypted separately under the receiver's public key and stored as
        /// base64 strings under the keys Command and Value.
        /// </summary>
        public static ValueSet EncryptCommand(string command, string value, string publicKey) =>
            new ValueSet { ["Command"] = Crypt(command, publicKey, true), ["Value"] = Crypt(value, publicKey, true) };

        /// <summary>
        /// Both entries must be present and be strings, or a KeyNotFoundException or
        /// InvalidCastException is thrown; a private key that does not match throws a
        /// CryptographicException.
        /// </summary>
        public static KeyValuePair<string, string> DecryptCommand(ValueSet message, string privateKey) =>
            new KeyValuePair<string, string>(Crypt((string)message["Command"], privateKey, false), Crypt((string)message["Value"], privateKey, false));

        /// <summary>
        /// Uses OAEP padding with SHA-1, so under the 2048-bit keys used here one plaintext can be
        /// at most 214 UTF-8 bytes (256 − 2·20 − 2); longer text throws, because nothing splits it
        /// into chunks.
        /// </summary>
        private static string Crypt(string text, string key, bool encrypt)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(key);
                return encrypt
                    ? Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), true))
                    : Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(text), true));
            }
        }
    }
}

namespace MIRIVO.Bg.BackgroundBasic
{
    /// <summary>The base of every background module; the event methods do nothing unless a module overrides them.</summary>
    public abstract class BaseEntry
    {
        protected readonly BackgroundConnection _connection;
        protected readonly string _privateKey;
        protected readonly string _publicKey;
        /// <summary>
        /// Nothing in BaseEntry assigns this field again, so only a derived module can move it off
        /// Success.
        /// </summary>
        protected AppServiceConnectionStatus _connectionStatus = AppServiceConnectionStatus.Success;

        protected BaseEntry(object initObj)
        {
            // Any other type makes the cast throw, and a null initObj casts to null and then fails
            // with a NullReferenceException on the next line.
            var init = (BackgroundInitObject)initObj;
            _connection = new BackgroundConnection(init.Connection);
            _privateKey = init.PrivateKey;
            _publicKey = init.PublicKey;
        }

        public AppServiceConnectionStatus ConnectionStatus => _connectionStatus;

        public virtual void ModernStandbySuspend() { }
        public virtual void ModernStandbyResume() { }
        public virtual void PowerStatusChanged() { }
        public virtual void Terminated() { }
        public virtual void UserLock() { }
        public virtual void UserUnlock() { }
        public virtual void UserLogon() { }
        public virtual void UserLogout() { }
    }
}

namespace MIRIVO.Cross.CommonLib
{
    public enum Platform { Unknown, TigerLake, AlderLake }

    public static class GetPlatformHelper
    {
        private static readonly Dictionary<string, Platform> Platforms = new Dictionary<string, Platform>
        {
            ["17E1"] = Platform.TigerLake,
            ["17F1"] = Platform.AlderLake,
        };

        /// <summary>
        /// The null check is needed because Dictionary.TryGetValue throws on a null key. Matching
        /// is exact and case-sensitive: "17E1" gives TigerLake, while "17e1" gives Unknown.
        /// </summary>
        public static Platform SsidToPlatform(string ssid) =>
            ssid != null && Platforms.TryGetValue(ssid, out var platform) ? platform : Platform.Unknown;
    }

    /// <summary>One process-wide channel through which modules tell each other of events.</summary>
    public class CrossModulesObserver
    {
        public enum CrossModulesObserverEvent { NotifyRpcServiceDown }

        /// <summary>
        /// Every GetInstance call returns this one object, so all modules publish to and subscribe
        /// on the same event.
        /// </summary>
        private static readonly CrossModulesObserver Instance = new CrossModulesObserver();

        public event Action<CrossModulesObserverEvent> Notified;

        public static CrossModulesObserver GetInstance() => Instance;

        /// <summary>
        /// Subscribers run synchronously in the order they subscribed; if there are none, nothing
        /// happens, and a subscriber that throws stops the later ones and passes the exception to
        /// the publisher.
        /// </summary>
        public void Publish(CrossModulesObserverEvent e) => Notified?.Invoke(e);
    }
}

namespace MIRIVO.Cross.CommonLib.Device
{
    public static class GetDeviceFeatureHelper
    {
        /// <summary>
        /// Read from the registry on every access; returns null when the key or value is missing or
        /// when the value is not a string.
        /// </summary>
        public static string Ssid =>
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemSKU", null) as string;
    }
}
