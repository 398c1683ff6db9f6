using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Services;
using System.Xml.Serialization;
using App.Licensing;

namespace Licensing
{
    internal partial class HardwareIdentifier : LicenseProvider
    {
        internal partial class LicenseInfo
        {
            private static Dictionary<string, int> fieldIndexes;

            private static Dictionary<string, int> GetFieldIndexes()
            {
                if (fieldIndexes == null)
                {
                    Dictionary<string, int> indexes = new Dictionary<string, int>(72);
                    for (int i = 0; i < 72; i++)
                    {
                        indexes.Add(LicenseChecker.DecodeString(4360 + i * 4), i);
                    }
                    fieldIndexes = indexes;
                }
                return fieldIndexes;
            }

            internal bool LoadSettings(byte[] e)
            {
                try
                {
                    MemoryStream x = new MemoryStream(e);
                    BinaryReader y = new BinaryReader(x);
                    x.Position = 0;
                    byte[] @as = y.ReadBytes(y.ReadInt32());
                    byte[] by = y.ReadBytes((int)(x.Length - 4 - @as.Length));
                    y.Close();
                    string @do = Encoding.Unicode.GetString(by, 0, by.Length);
                    Messages.Clear();
                    KeyCache.Clear();
                    string[] @if = @do.Split('|');
                    for (int @in = 0; @in < @if.Length / 2; @in = @in + 1)
                    {
                        int index;
                        if (!GetFieldIndexes().TryGetValue(@if[@in * 2], out index)) continue;
                        switch (index)
                        {
                            case 0:
                                CheckDisk = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 1:
                                CheckNetwork = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 2:
                                SupportUrl = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 3:
                                SupportEmail = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 4:
                                CheckExpiry = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 5:
                                FlagSetting5 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 6:
                                FlagSetting6 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 7:
                                CheckMachine = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 8:
                                CheckTamper = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 9:
                                AllowCopy = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 10:
                                CheckClock = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 11:
                                AllowPrint = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 12:
                                CheckRegistry = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 13:
                                CheckTrial = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 14:
                                CheckDebugger = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 15:
                                CustomerNote = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 16:
                                CheckVersion = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 17:
                                AllowExport = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 18:
                                CheckVirtualMachine = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 19:
                                CheckSandbox = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 20:
                                ProductName = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 21:
                                CheckRemote = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 22:
                                NumberSetting22 = ParseNumber(@if[@in * 2 + 1]);
                                break;
                            case 23:
                                DefaultKeyName = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 24:
                                NumberSetting24 = ParseNumber(@if[@in * 2 + 1]);
                                break;
                            case 25:
                                NumberSetting25 = ParseNumber(@if[@in * 2 + 1]);
                                break;
                            case 26:
                                AllowOffline = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 27:
                                AllowClockRollback = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 28:
                                MaxDaysOffline = ParseNumber(@if[@in * 2 + 1]);
                                break;
                            case 29:
                                FlagSetting29 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 30:
                                DateSetting30 = ParseDate(@if[@in * 2 + 1]);
                                break;
                            case 31:
                                FlagSetting31 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 32:
                                MaxAttempts = ParseNumber(@if[@in * 2 + 1]);
                                break;
                            case 33:
                                EnforceStrict = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 34:
                                ConnectTimeout = ParseNumber(@if[@in * 2 + 1]);
                                break;
                            case 35:
                                AutoRenew = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 36:
                                CacheMinutes = ParseNumber(@if[@in * 2 + 1]);
                                break;
                            case 37:
                                FlagSetting37 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 38:
                                Generation = ParseNumber(@if[@in * 2 + 1]);
                                break;
                            case 39:
                                AllowTransfer = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 40:
                                AllowFeature01 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 41:
                                AllowFeature02 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 42:
                                AllowFeature03 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 43:
                                AllowFeature04 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 44:
                                AllowFeature05 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 45:
                                AllowFeature06 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 46:
                                AllowFeature07 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 47:
                                AllowFeature08 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 48:
                                AllowFeature10 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 49:
                                AllowFeature11 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 50:
                                AllowFeature12 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 51:
                                FlagSetting51 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 52:
                                AllowFeature13 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 53:
                                AllowFeature15 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 54:
                                AllowFeature14 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 55:
                                AllowFeature09 = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 56:
                                ExpiredMessage = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 57:
                                TextSetting57 = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 58:
                                ActivationMessage = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 59:
                                OfflineMessage = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 60:
                                ErrorMessage = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 61:
                                RenewMessage = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 62:
                                CopyMessage = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 63:
                                PrintMessage = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 64:
                                ExportMessage = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 65:
                                ContactMessage = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 66:
                                TextSetting66 = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 67:
                                AllowLegacy = ParseFlag(@if[@in * 2 + 1]);
                                break;
                            case 68:
                                GraceDays = ParseNumber(@if[@in * 2 + 1]);
                                break;
                            case 69:
                                LicenseFile = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 70:
                                LicenseFileName = DecodeText(@if[@in * 2 + 1]);
                                break;
                            case 71:
                                string[] on = DecodeText(@if[@in * 2 + 1]).Split('|');
                                for (int @or = 0; @or < on.Length / 2; @or = @or + 1)
                                {
                                    KeyCache.Add(on[@or * 2].Replace(LicenseChecker.DecodeString(4648), LicenseChecker.DecodeString(1280)), on[@or * 2 + 1].Replace(LicenseChecker.DecodeString(4648), LicenseChecker.DecodeString(1280)));
                                }
                                break;
                        }
                    }
                    if (AllowClockRollback || FlagSetting29 || FlagSetting31 || EnforceStrict || AutoRenew || FlagSetting37) AllowTransfer = false;
                }
                catch
                {
                    return false;
                }
                return true;
            }
            internal bool ParseFlag(string e)
            {
                if (e == LicenseChecker.DecodeString(2780)) return true;
                return false;
            }
            internal int ParseNumber(string e)
            {
                return Convert.ToInt32(e);
            }
            internal string DecodeText(string e)
            {
                if (e.Length > 0)
                {
                    byte[] x = Convert.FromBase64String(e);
                    return Encoding.Unicode.GetString(x, 0, x.Length).Trim();
                }
                return "";
            }
            internal DateTime ParseDate(string e)
            {
                string x = e.Substring(0, 4);
                string y = e.Substring(4, 2);
                string @as = e.Substring(6, 2);
                return new DateTime(Convert.ToInt32(x), Convert.ToInt32(y), Convert.ToInt32(@as));
            }
            internal static bool AlwaysTrue()
            {
                return true;
            }
            internal static bool AlwaysFalse()
            {
                return false;
            }
        }
        internal class LicenseActivator
        {
            private HardwareIdentifier.ActivationService activationService;
            public LicenseActivator(string url)
            {
                this.activationService = new HardwareIdentifier.ActivationService(url);
            }
            public byte[] Activate2(byte[] request)
            {
                return this.activationService.Activate(request);
            }
        }
        [GeneratedCode("wsdl", "2.0.50727.42")]
        [DesignerCategory("code")]
        [DebuggerStepThrough]
        [WebServiceBinding(Name = "ActivationServiceSoap", Namespace = "http://tempuri.org/")]
        internal class ActivationService : System.Web.Services.Protocols.SoapHttpClientProtocol
        {
            private System.Threading.SendOrPostCallback activateCompletedCallback;
            private HardwareIdentifier.ActivateCompletedHandler activateCompleted;
            public ActivationService(string url)
            {
                this.Url = url;
            }
            public event HardwareIdentifier.ActivateCompletedHandler ActivateCompleted
            {
                add
                {
                    HardwareIdentifier.ActivateCompletedHandler eventHandler = this.activateCompleted;
                    HardwareIdentifier.ActivateCompletedHandler eventHandler2;
                    do
                    {
                        eventHandler2 = eventHandler;
                        HardwareIdentifier.ActivateCompletedHandler value2 = (HardwareIdentifier.ActivateCompletedHandler)System.Delegate.Combine(eventHandler2, value);
                        eventHandler = System.Threading.Interlocked.CompareExchange<HardwareIdentifier.ActivateCompletedHandler>(ref this.activateCompleted, value2, eventHandler2);
                    }
                    while (eventHandler != eventHandler2);
                }
                remove
                {
                    HardwareIdentifier.ActivateCompletedHandler eventHandler = this.activateCompleted;
                    HardwareIdentifier.ActivateCompletedHandler eventHandler2;
                    do
                    {
                        eventHandler2 = eventHandler;
                        HardwareIdentifier.ActivateCompletedHandler value2 = (HardwareIdentifier.ActivateCompletedHandler)System.Delegate.Remove(eventHandler2, value);
                        eventHandler = System.Threading.Interlocked.CompareExchange<HardwareIdentifier.ActivateCompletedHandler>(ref this.activateCompleted, value2, eventHandler2);
                    }
                    while (eventHandler != eventHandler2);
                }
            }
            [return: XmlElement(DataType = "base64Binary")]
            [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/Activate", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
            public byte[] Activate([XmlElement(DataType = "base64Binary")] byte[] license)
            {
                object[] results = this.Invoke(LicenseChecker.DecodeString(4652), new object[]
				{
					license
				});
                return (byte[])results[0];
            }
            public IAsyncResult BeginActivate(byte[] license, AsyncCallback callback, object asyncState)
            {
                return base.BeginInvoke(LicenseChecker.DecodeString(4652), new object[]
				{
					license
				}, callback, asyncState);
            }
            public byte[] EndActivate(IAsyncResult asyncResult)
            {
                object[] results = base.EndInvoke(asyncResult);
                return (byte[])results[0];
            }
            public void ActivateAsync(byte[] license)
            {
                this.ActivateAsync(license, null);
            }
            public void ActivateAsync(byte[] license, object userState)
            {
                if (this.activateCompletedCallback == null)
                {
                    this.activateCompletedCallback = new System.Threading.SendOrPostCallback(this.OnActivateCompleted);
                }
                this.InvokeAsync(LicenseChecker.DecodeString(4652), new object[]
				{
					license
				}, this.activateCompletedCallback, userState);
            }
            private void OnActivateCompleted(object arg)
            {
                if (this.activateCompleted != null)
                {
                    System.Web.Services.Protocols.InvokeCompletedEventArgs invokeCompletedEventArgs = (System.Web.Services.Protocols.InvokeCompletedEventArgs)arg;
                    this.activateCompleted(this, new HardwareIdentifier.ActivateCompletedEventArgs(invokeCompletedEventArgs.Results, invokeCompletedEventArgs.Error, invokeCompletedEventArgs.Cancelled, invokeCompletedEventArgs.UserState));
                }
            }
            public void CancelActivation(object userState)
            {
                this.CancelAsync(userState);
            }
        }
        [DebuggerStepThrough]
        [DesignerCategory("code")]
        [GeneratedCode("wsdl", "2.0.50727.42")]
        internal class ActivateCompletedEventArgs : AsyncCompletedEventArgs
        {
            private object[] activateResults;
            internal ActivateCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState)
            {
                this.activateResults = results;
            }
            public byte[] Result()
            {
                base.RaiseExceptionIfNecessary();
                return (byte[])this.activateResults[0];
            }
        }
        private class ExpiryTimerHolder
        {
            internal static System.Threading.Timer reminderTimer;
            private static bool reminderStarted;
            private static object syncRoot;
            internal static void OnReminderTimer(object e)
            {
                bool flag = false;
                try
                {
                    System.Threading.Monitor.Enter(ExpiryTimerHolder.syncRoot, ref flag);
                    if (!ExpiryTimerHolder.reminderStarted && HardwareIdentifier.IsBusy)
                    {
                        ExpiryTimerHolder.reminderStarted = true;
                        HardwareIdentifier.RefreshLicenseState(true);
                        ExpiryTimerHolder.DisposeReminderTimer();
                    }
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(ExpiryTimerHolder.syncRoot);
                    }
                }
            }
            public static void DisposeReminderTimer()
            {
                if (ExpiryTimerHolder.reminderTimer != null)
                {
                    ExpiryTimerHolder.reminderTimer.Dispose();
                }
                ExpiryTimerHolder.reminderTimer = null;
            }
            public ExpiryTimerHolder()
            {
            }
            static ExpiryTimerHolder()
            {
                ExpiryTimerHolder.reminderStarted = false;
                ExpiryTimerHolder.syncRoot = new object();
            }
        }
        internal partial class KeepAliveSession
        {
            internal static KeepAliveSession Instance;
            internal Timer licenseTimer;
            private ulong Identifier;
            private byte[] Payload;
            private int MaxAgeSeconds;
            private string Owner;
            private DateTime CreatedAt;
            private Guid ProductId;
            private int Lifetime;
            private HardwareIdentifier.LicenseInfo License;
            internal static void HandleLicenseState(LicenseInfo e)
            {
                if (e.AllowFeature14)
                {
                    string x = e.ExportMessage;
                    if (e.AllowFeature04)
                    {
                        if (HardwareIdentifier.IsValid)
                        {
                            HardwareIdentifier.ReminderCallback.ReminderTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new HardwareIdentifier.ReminderCallback().OnReminderTick), null, HardwareIdentifier.ValidationState, 30000);
                        }
                        try
                        {
                            HardwareIdentifier.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                        }
                        catch
                        {
                        }
                    }
                    HardwareIdentifier.ShowMessage(x);
                }
                if (e.AllowFeature04)
                {
                    try
                    {
                        HardwareIdentifier.TerminateProcess(HardwareIdentifier.GetCurrentProcess(), 1);
                    }
                    catch
                    {
                    }
                }
            }
            public KeepAliveSession(ulong e, byte[] x, System.Guid y, int @as, string by, int @do, HardwareIdentifier.LicenseInfo @if)
            {
                this.Identifier = e;
                this.Payload = x;
                this.ProductId = y;
                this.MaxAgeSeconds = @as;
                this.Owner = by;
                this.Lifetime = @do;
                this.License = @if;
                this.CreatedAt = System.DateTime.Now;
            }
            public void StopReminder()
            {
                if (this.licenseTimer != null)
                {
                    try
                    {
                        this.licenseTimer.Change(-1, -1);
                        this.licenseTimer.Dispose();
                        this.licenseTimer = null;
                    }
                    catch
                    {
                    }
                }
                Instance = null;
            }
        }
    }
}
