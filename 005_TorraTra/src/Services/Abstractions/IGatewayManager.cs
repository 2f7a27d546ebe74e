using System;
using System.Threading.Tasks;
using BRAVANIA.Services.Interfaces;
using TorraTra.Helpers;
using TorraTra.ViewModel;

namespace TorraTra.Services.Abstractions;

/// <summary>Device loading, imports and the gateway timers; <see cref="GatewayManager"/> implements it.</summary>
public interface IGatewayManager
{
    void Initialize(IGatewayHost gatewayHost);
    void StartEzvizAccountTimer(int startSeconds, int periodMinutes);
    void InitTimerChecks();
    void DisposeTimers();
    void LoadInitialDevices();
    void LoadDevicesFromDatabaseTask(string connectionStringTemp);
    void AddImportedDeviceList(SynchronizedObservableCollection<DeviceViewModel>? addList);
    int ImportFromSmartPSS();
}

/// <summary>What the gateway reads from and asks of the window; <see cref="GatewayHostAdapter"/> implements it.</summary>
public interface IGatewayHost
{
    bool IsClosing { get; }
    SynchronizedObservableCollection<DeviceViewModel> Devices { get; }
    ParallelOptions ParallelOptions { get; }
    LicensingViewModel LicensingViewModel { get; }
    ServerViewModel Server { get; }
    int MinDevicesForOfflineReset { get; }
    int MaxDevices { get; }
    string SmartPssImportPath { get; }
    DeviceViewModel SelectedDevice { get; }
    IDeviceManager DeviceManager { get; }
    void EnsureArcServerIfNull();
    void EzvizConnect();
    void LoadEzvizDeviceList();
    void ReinitServer();
    void CloseAndRestartBRAVANIA(string sender);
    void SyncGlobalDevicesConnected();
    int DevicesOnlineCounter();
    void ResetDevicesCollectionOnLoadFailure();
    bool ManageCallbacksForDevice(DeviceViewModel device);
    bool SetAllCallbacks(IDeviceLibServiceBase service);
    void SaveDeviceConfigSingle(DeviceViewModel device);
    void IncrementInitializedDevices();
}

/// <summary>Schedules the gateway's periodic work; <see cref="SystemTimerScheduler"/> implements it.</summary>
public interface IGatewayScheduler
{
    ITimerHandle Schedule(Action callback, TimeSpan delay, TimeSpan period);
}

/// <summary>A scheduled timer; disposing it stops it.</summary>
public interface ITimerHandle : IDisposable
{
}

/// <summary>What <see cref="TimerCallbackRunner"/> does with an exception thrown by a timer callback.</summary>
public enum TimerErrorPolicy
{
    LogError,
    LogWarning,
    Ignore,
    Silent
}
