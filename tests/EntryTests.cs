/*
 * xUnit tests drive the Entry module through an in-process connection with two RSA key pairs, and
 * they check the power-control model, the SSID-to-platform map and the observer directly. Each
 * test gets a new instance, whose constructor sets a TigerLake SSID, deletes the display-adapter
 * key and builds the Entry while recording observer events. Results are read back from the
 * registry, the recorded events, ConnectionStatus and XtuService's last limits.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Intel.Xtu;
using Microsoft.Win32;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.PerformanceControl.Model;
using MIRIVO.Bg.PerformanceControlACOnly;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.PerformanceControl;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Xunit;
using static MIRIVO.Cross.CommonLib.CrossModulesObserver;

// The tests share the registry, the observer and the XTU stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EntryTests
{
    private const string SettingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\MIRIVO\PerformanceControl", BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
    /// <summary>
    /// Static, so the slow 2048-bit key generation runs once for all tests.
    /// </summary>
    private static readonly RSACryptoServiceProvider ModuleKey = new RSACryptoServiceProvider(2048), FrontEndKey = new RSACryptoServiceProvider(2048);
    private readonly AppServiceConnection _connection = new AppServiceConnection();
    private readonly List<CrossModulesObserverEvent> _events = new List<CrossModulesObserverEvent>();
    private readonly Entry _entry;

    public EntryTests()
    {
        Registry.SetValue(BiosKey, "SystemSKU", "17E1");
        // The false argument keeps a missing key from throwing; with no adapters, the test expects
        // a single RpcServiceDown event during construction.
        Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}", false);
        // Subscribed only around construction, so _events holds just what this Entry publishes
        // while it is being built.
        GetInstance().Notified += _events.Add;
        _entry = NewEntry();
        GetInstance().Notified -= _events.Add;
    }

    private Entry NewEntry() =>
        new Entry(new BackgroundInitObject { Connection = _connection, PrivateKey = ModuleKey.ToXmlString(true), PublicKey = FrontEndKey.ToXmlString(false) });

    private ValueSet Send(string command, string value) =>
        _connection.SendMessageAsync(CryptographyHelper.EncryptCommand(command, value, ModuleKey.ToXmlString(false))).Result.Message;

    private static (int, int) Limits => (XtuService.Pl1, XtuService.Pl2);

    [Fact]
    public void XtuStatusRequestRepliesEncryptedTrue()
    {
        var reply = Send("PerformanceControl.GetXTUStatusRequest", "");

        Assert.Equal(new KeyValuePair<string, string>("PerformanceControl.SendXTUStatusResponse", "True"), CryptographyHelper.DecryptCommand(reply, FrontEndKey.ToXmlString(true)));
    }

    [Fact]
    public void SetModeRequestSavesKnownModeAndIgnoresUnknown()
    {
        // Lower-case "silent" is accepted, and the unknown "Turbo" must neither change the saved
        // value nor throw out of Send.
        Send("PerformanceControl.SetModeRequest", "silent");
        Send("PerformanceControl.SetModeRequest", "Turbo");

        Assert.Equal("Silent", Registry.GetValue(SettingsKey, "Mode", null));
        // A new control reads the mode back from the registry, not from the Entry.
        Assert.Equal(PerformanceMode.Silent, PowerControlFactory.Get(Platform.AlderLake).GetPerformaceModeFromSInstance());
    }

    [Fact]
    public void MissingDisplayAdaptersPublishesRpcServiceDown() =>
        Assert.Equal(CrossModulesObserverEvent.NotifyRpcServiceDown, Assert.Single(_events));

    [Fact]
    public void ClosingTheConnectionChangesTheModuleStatus()
    {
        _connection.Dispose();

        Assert.Equal(AppServiceConnectionStatus.AppServiceUnavailable, _entry.ConnectionStatus);
    }

    [Fact]
    public void TerminatedWritesTheDefaultLimitsAndPassesOverAnUnknownPlatform()
    {
        // A sentinel pair, so the assertion shows that Terminated wrote the limits itself.
        XtuService.SetPowerLimits(1, 1);

        _entry.Terminated();

        Assert.Equal((28, 64), Limits);
        Registry.SetValue(BiosKey, "SystemSKU", "0000");
        Assert.Null(Record.Exception(NewEntry().Terminated));
    }

    [Fact]
    public void SsidSelectsPlatformAndItsPowerControl()
    {
        Assert.IsType<TigerLakePowerControl>(PowerControlFactory.Get(GetPlatformHelper.SsidToPlatform("17E1")));
        Assert.IsType<AlderLakePowerControl>(PowerControlFactory.Get(GetPlatformHelper.SsidToPlatform("17F1")));
        Assert.Throws<NotSupportedException>(() => PowerControlFactory.Get(GetPlatformHelper.SsidToPlatform("0000")));
        Assert.Equal(Platform.Unknown, GetPlatformHelper.SsidToPlatform(null));
    }

    [Fact]
    public void TuningWritesTheModeLimitsOnlyWhileRunning()
    {
        var control = PowerControlFactory.Get(Platform.AlderLake);
        control.InitSettings(Platform.AlderLake, PerformanceMode.Performance);

        // Performance without NVIDIA reads row 1, columns 0–1: 65 / 135.
        control.Start();
        Assert.Equal((65, 135), Limits);
        control.IsNvidiaGraphic = true;
        // Suspend writes the default pair 45 / 115; the NVIDIA flag only takes effect on the next
        // mode write.
        control.Suspend();
        Assert.Equal((45, 115), Limits);
        control.SetPerformanceMode("Balanced");
        Assert.Equal((45, 115), Limits);
        control.Resume();
        // Resume writes nothing; ResetParameters applies Balanced with NVIDIA, row 0, columns 2–3:
        // 45 / 100.
        control.ResetParameters();
        Assert.Equal((45, 100), Limits);
        // The control is running again, so Silent with NVIDIA applies at once: 20 / 40.
        control.SetPerformanceMode("Silent");
        Assert.Equal((20, 40), Limits);
    }
}
