// Stand-in for another vendor's client of its hardware-info RPC service. It answers from the display
// adapters that Windows lists in the registry; with no such key the service has nothing to answer.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Ixvevo.Bridge.Client.Exceptions
{
    public class HsaClientException : Exception
    {
        public HsaClientException(string message) : base(message) { }
    }
}

namespace Ixvevo.Bridge.Client.SDKs.AppHomeInfoSDK
{
    using Ixvevo.Bridge.Client.Exceptions;

    public static class HomeInfoHelper
    {
        private const string DisplayAdaptersKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        private static RegistryKey _connection;

        public static Task<bool> ChechIfnVidiaAsync() => Task.Run(() =>
        {
            _connection = _connection ?? Registry.LocalMachine.OpenSubKey(DisplayAdaptersKey)
                ?? throw new HsaClientException("Hardware-info service has no display adapters to report");
            return _connection.GetSubKeyNames().Any(name =>
                (_connection.OpenSubKey(name)?.GetValue("ProviderName") as string)?.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0);
        });

        public static void CloseRPCConnection()
        {
            _connection?.Close();
            _connection = null;
        }
    }
}
