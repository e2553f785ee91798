// Example host: plays the background service that loads the module and calls it on system events,
// and the front-end app that sends it encrypted requests. One command a line on standard input.
using System;
using System.Security.Cryptography;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.PerformanceControlACOnly;
using MIRIVO.Cross.CommonLib;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

public static class Program
{
    public static void Main()
    {
        // Two key pairs: requests are encrypted to moduleKey's public half and replies to
        // frontEndKey's, and each side holds only its own private half.
        var moduleKey = new RSACryptoServiceProvider(2048);
        var frontEndKey = new RSACryptoServiceProvider(2048);
        var connection = new AppServiceConnection();
        // Subscribed before the Entry is built, so events the module publishes while it is being
        // constructed are printed too.
        CrossModulesObserver.GetInstance().Notified += e => Console.WriteLine($"Observer: {e}");
        var entry = new Entry(new BackgroundInitObject { Connection = connection, PrivateKey = moduleKey.ToXmlString(true), PublicKey = frontEndKey.ToXmlString(false) });
        IBackgroundAppService module = entry;

        // The connection runs the module's RequestReceived handler inside this call and returns
        // whatever ValueSet the handler passed to SendResponseAsync by then, still encrypted.
        ValueSet Send(string command, string value) =>
            connection.SendMessageAsync(CryptographyHelper.EncryptCommand(command, value, moduleKey.ToXmlString(false))).Result.Message;

        string line;
        while ((line = Console.ReadLine()) != null && line != "exit")
        {
            // Splits at the first space only, so everything after the command stays in words[1];
            // an empty line yields one empty word and falls through to the help text.
            string[] words = line.Split(new[] { ' ' }, 2);
            switch (words[0])
            {
                case "power": module.PowerStatusChanged(); break;
                case "suspend": module.ModernStandbySuspend(); break;
                case "resume": module.ModernStandbyResume(); break;
                case "lock": module.UserLock(); break;
                case "unlock": module.UserUnlock(); break;
                case "logon": module.UserLogon(); break;
                case "logout": module.UserLogout(); break;
                case "mode": Send("PerformanceControl.SetModeRequest", words.Length > 1 ? words[1] : ""); break;
                case "xtu":
                    var reply = CryptographyHelper.DecryptCommand(Send("PerformanceControl.GetXTUStatusRequest", ""), frontEndKey.ToXmlString(true));
                    Console.WriteLine($"Reply: {reply.Key} {reply.Value}");
                    break;
                case "close":
                    // Disposing raises ServiceClosed, and the tests expect ConnectionStatus to
                    // read AppServiceUnavailable afterwards.
                    connection.Dispose();
                    Console.WriteLine($"Connection status: {entry.ConnectionStatus}");
                    break;
                default:
                    Console.WriteLine("Commands: power, suspend, resume, lock, unlock, logon, logout, mode NAME, xtu, close, exit");
                    break;
            }
        }
        // Reached on exit or at end of input; the tests expect Terminated to write the platform's
        // default power limits.
        module.Terminated();
    }
}
