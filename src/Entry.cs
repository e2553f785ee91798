/*
 * Runs dynamic power tuning for the detected platform while the machine is on AC power and a user
 * session is unlocked. The constructor maps the device SSID to a platform and builds a
 * PowerControlBase through the factory. It gives that controller its current performance mode and
 * the Nvidia flag, and starts it if the power line is online. Power, standby and session callbacks
 * then start, suspend or resume the controller, sharing _dynamicPowerStarted so later events call
 * Resume and ResetParameters instead of Start. App service requests are decrypted into a command
 * and value, which either set the performance mode or get an encrypted XTU status reply.
 */
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.PerformanceControl.Model;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.PerformanceControl;
using System;
using System.Windows.Forms;
using Windows.ApplicationModel.AppService;
using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.SDKs.AppHomeInfoSDK;

namespace MIRIVO.Bg.PerformanceControlACOnly
{
    public class Entry : BackgroundBasic.BaseEntry, IBackgroundAppService
    {
        /// <summary>
        /// Assigned only inside the constructor's try block, so it stays null if an earlier step
        /// throws; the handlers catch and log what follows, and Terminated uses a null-conditional
        /// call.
        /// </summary>
        private readonly PowerControlBase _dynamicPowerControl;
        /// <summary>
        /// Last power line reading, refreshed by the power and resume handlers; UserUnlock reads
        /// this cached value instead of querying again.
        /// </summary>
        private PowerLineStatus _powerLineStatus;
        /// <summary>
        /// Set to true at the same time as the first Start, so later events call Resume and
        /// ResetParameters rather than Start again.
        /// </summary>
        private bool _dynamicPowerStarted;
        private CrossModulesObserver _observer;
        /// <summary>
        /// Starts as true, so power events that arrive before any session callback are treated as
        /// unlocked. UserLock clears it, after which resume and AC events leave tuning alone.
        /// </summary>
        private bool _userUnlockOrLogon = true;   //使用者登入或解鎖的情況下, 這個變數為true

        public Entry(object initObj) : base(initObj)
        {
            try
            {
                BgLoggingHelper.Log("MIRIVO.Bg.PerformanceControlACOnly loading", LoggingLevel.Information);

                // The handlers are registered before the steps that can fail, so the connection is
                // wired even if platform detection later throws into the catch.
                _connection.AddCloseConnectionHandler(ConnectionCloseHandler);
                _connection.AddRequestHandler(ReceivedRequestHandler);
                _observer = CrossModulesObserver.GetInstance();

                string ssid = GetDeviceFeatureHelper.Ssid;
                BgLoggingHelper.Log($"SSID={ssid}", LoggingLevel.Information);
                Platform platform = GetPlatformHelper.SsidToPlatform(ssid);
                BgLoggingHelper.Log($"Platform={platform}", LoggingLevel.Information);
                // 將Platform value轉換成對應的PowerControlBase的child class
                _dynamicPowerControl = PowerControlFactory.Get(platform);

                // The mode read from the controller is handed back to it, together with the
                // platform, to set up its initial settings.
                PerformanceMode perfMode = _dynamicPowerControl.GetPerformaceModeFromSInstance();
                _dynamicPowerControl.InitSettings(platform, perfMode);

                //檢查是否為Nvidia專屬顯示器
                bool isNvidiaGraphic = CheckIsNvidiaGraphic();
                BgLoggingHelper.Log($"CheckIsNvidiaGraphic: {isNvidiaGraphic}", LoggingLevel.Information);
                _dynamicPowerControl.IsNvidiaGraphic = isNvidiaGraphic;


                // 確認電源的狀態
                _powerLineStatus = GetsPowerLineStatus();

                // Only Online starts tuning here, while Unknown is handled like Online by the
                // later power and resume handlers. On battery, tuning first starts on a later AC
                // or resume event.
                switch (_powerLineStatus)
                {
                    case PowerLineStatus.Online:
                        _dynamicPowerControl.Start();
                        _dynamicPowerStarted = true;
                        break;
                    case PowerLineStatus.Offline:

                        break;
                    case PowerLineStatus.Unknown:

                        break;

                }

                BgLoggingHelper.Log("MIRIVO.Bg.PerformanceControlACOnly loaded", LoggingLevel.Information);
            }
            catch (Exception e)
            {
                // The exception is only logged, so the object is still built and the base class
                // can deliver events to a partly initialized controller.
                BgLoggingHelper.Log($"{e}", LoggingLevel.Error);
            }
        }

        private PowerLineStatus GetsPowerLineStatus()
        {
            // WinForms reports Online for AC power, Offline for battery, and Unknown when the
            // state can't be determined.
            PowerLineStatus powerLineStatus = SystemInformation.PowerStatus.PowerLineStatus;
            BgLoggingHelper.Log($"PowerLine Status = {powerLineStatus}", LoggingLevel.Information);

            return powerLineStatus;
        }

        private bool CheckIsNvidiaGraphic()
        {
            try
            {
                // The async check runs on the thread pool and the caller blocks on it.
                // GetAwaiter().GetResult() rethrows the original exception instead of an
                // AggregateException, so the HsaClientException catch below can match it.
                var task = System.Threading.Tasks.Task.Run(async () => await HomeInfoHelper.ChechIfnVidiaAsync());
                return task.GetAwaiter().GetResult();
            }
            catch (HsaClientException e)
            {
                BgLoggingHelper.Log($"{e}", LoggingLevel.Critical);
                // On a client exception, the RPC connection is closed and other modules are
                // notified that the service is down, and the device is then treated as not Nvidia.
                HomeInfoHelper.CloseRPCConnection();
                _observer.Publish(CrossModulesObserver.CrossModulesObserverEvent.NotifyRpcServiceDown);

                return false;
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log("CheckIsNvidiaGraphic Error = " + ex.Message, LoggingLevel.Error);
                return false;
            }
        }

        public override void ModernStandbySuspend()
        {
            try
            {
                BgLoggingHelper.Log("ModrenStandbySuspend", LoggingLevel.Information);

                // Suspend is skipped when tuning never started, for example when booting on
                // battery.
                if (_dynamicPowerStarted)
                {
                    _dynamicPowerControl.Suspend();
                }
                // Because the base call is inside the try, a throwing Suspend also skips
                // base.ModernStandbySuspend.
                base.ModernStandbySuspend();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"ModrenStandbySuspend: {ex}", LoggingLevel.Error);
            }
        }

        public override void ModernStandbyResume()
        {
            try
            {
                _powerLineStatus = GetsPowerLineStatus();

                // Offline does nothing on resume. A controller that was running before standby
                // stays suspended until an AC event arrives.
                switch (_powerLineStatus)
                {
                    case PowerLineStatus.Offline:
                        break;
                    case PowerLineStatus.Online:
                    case PowerLineStatus.Unknown:
                        // Example: if the user is locked and the machine resumes on AC, nothing
                        // starts here. Tuning begins later in UserUnlock, if the cached status is
                        // still Online.
                        if (_userUnlockOrLogon)
                        {
                            if (_dynamicPowerStarted)
                            {
                                _dynamicPowerControl.Resume();
                                _dynamicPowerControl.ResetParameters();
                            }
                            else
                            {
                                _dynamicPowerStarted = true;
                                _dynamicPowerControl.Start();
                            }
                        }
                        break;
                }

                base.ModernStandbyResume();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"ModrenStandbyResume: {ex}", LoggingLevel.Error);
            }
        }

        public override void PowerStatusChanged()
        {
            try
            {
                _powerLineStatus = GetsPowerLineStatus();

                switch (_powerLineStatus)
                {
                    // Switching to battery suspends a running controller; returning to AC goes
                    // through the resume branch below.
                    case PowerLineStatus.Offline:
                        if (_dynamicPowerStarted)
                        {
                            _dynamicPowerControl.Suspend();
                        }

                        break;
                    case PowerLineStatus.Online:
                    case PowerLineStatus.Unknown:
                        if (_userUnlockOrLogon)
                        {
                            if (_dynamicPowerStarted)
                            {
                                _dynamicPowerControl.Resume();
                                _dynamicPowerControl.ResetParameters();
                            }
                            else
                            {
                                _dynamicPowerStarted = true;
                                _dynamicPowerControl.Start();
                            }
                        }
                        break;
                }

                base.PowerStatusChanged();
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log($"{e}", LoggingLevel.Error);
            }


        }

        public override void Terminated()
        {
            // Stop is called whether or not Start ever ran, and the call is skipped only when the
            // controller is null.
            _dynamicPowerControl?.Stop();
            base.Terminated();
        }

        public override void UserLock()
        {
            try
            {
                // Only the flag changes; a running controller keeps running until a power or
                // standby event suspends it.
                _userUnlockOrLogon = false;

                BgLoggingHelper.Log("PerformanceControl UserLock", LoggingLevel.Information);
                base.UserLock();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Information);
            }
        }

        public override void UserUnlock()
        {
            try
            {
                _userUnlockOrLogon = true;

                // This reads the status cached by the last power event, not a fresh reading. If
                // tuning was started before, it is resumed and its parameters are reset.
                if (_powerLineStatus == PowerLineStatus.Online)
                {
                    // Only a cached Online reaches this block, so a cached Unknown, which the
                    // other handlers treat as AC, leaves tuning untouched on unlock.
                    if (_dynamicPowerStarted)
                    {
                        _dynamicPowerControl.Resume();
                        _dynamicPowerControl.ResetParameters();
                    }
                    else
                    {
                        _dynamicPowerStarted = true;
                        _dynamicPowerControl.Start();
                    }
                }

                BgLoggingHelper.Log("Performance Control UserUnlock", LoggingLevel.Information);
                base.UserUnlock();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Error);
            }
        }

        public override void UserLogon()
        {
            BgLoggingHelper.Log("PerformanceControl UserLogon", LoggingLevel.Information);
            // Logon reuses the unlock path, so it sets the session flag and may start or resume
            // tuning.
            UserUnlock();
        }

        public override void UserLogout()
        {
            BgLoggingHelper.Log("PerformanceControl UserLogout", LoggingLevel.Information);
            // Logout reuses the lock path and only clears the session flag.
            UserLock();
        }


        public void ReceivedRequestHandler(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            try
            {
                // The message is decrypted with the private key into a pair whose key is the
                // command name and whose value is its argument.
                var commandInfo = CryptographyHelper.DecryptCommand(args.Request.Message, _privateKey);

                var command = commandInfo.Key;
                var value = commandInfo.Value;

                // Command names that match no case are ignored without a reply.
                switch (command)
                {
                    case "PerformanceControl.SetModeRequest":

                        BgLoggingHelper.Log("Set Mode Start", LoggingLevel.Information);
                        // The raw string value is passed on unchanged; any parsing of it happens
                        // in the controller.
                        _dynamicPowerControl.SetPerformanceMode(value);
                        BgLoggingHelper.Log("Set Mode End", LoggingLevel.Information);
                        break;

                    case "PerformanceControl.GetXTUStatusRequest":
                        GetXTUStatusRequest(args);
                        break;
                }
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log("ReceivedRequestHandler error " + e.Message, LoggingLevel.Error);
            }
        }

        private void GetXTUStatusRequest(AppServiceRequestReceivedEventArgs args)
        {
            try
            {
                // Initialization runs again on every status request, and IsIntelXtuInit is read
                // only after it has run.
                _dynamicPowerControl.InitCpuInfoFunctions();
                SendXTUStatusResponse(args, _dynamicPowerControl.IsIntelXtuInit);
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log("GetXTUStatusRequest() Error = " + ex.Message, LoggingLevel.Error);
                try
                {
                    // If initialization fails, the requester still gets a reply with false. The
                    // send is wrapped again because it can also fail.
                    SendXTUStatusResponse(args, false);
                }
                catch (Exception e)
                {
                    BgLoggingHelper.Log("GetXTUStatusRequest() Error on try catch = " + e.Message, LoggingLevel.Error);
                }
            }
        }

        private void SendXTUStatusResponse(AppServiceRequestReceivedEventArgs args, bool success)
        {
            try
            {
                // The status is sent as bool.ToString(), that is "True" or "False", encrypted with
                // the public key under the response command name.
                var opt = args.Request.SendResponseAsync(
                             CryptographyHelper.EncryptCommand(
                                 "PerformanceControl.SendXTUStatusResponse",
                                 success.ToString(),
                                _publicKey));
                // The send is not awaited, so the surrounding catch only sees failures thrown
                // while starting it, not failures during completion.
                opt.Completed += delegate { };  // 非同步，但不處理回傳值
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log(e.Message ?? "", LoggingLevel.Error);
            }
        }

        public void ConnectionCloseHandler(AppServiceConnectionStatus status)
        {
            // The status is stored in the base class field; no reconnect or cleanup happens here.
            _connectionStatus = status;
        }
    }


}
