using BRAVANIA;
using BRAVANIA.Common.Utils;
using BRAVANIA.DeviceLib.Hikvision;
using BRAVANIA.Services;
using BRAVANIA.Services.Devices;
using BRAVANIA.Services.Interfaces;
using DeviceLib;
using DeviceLib.Events;
using DeviceLib.Ezviz;
using DeviceLib.Fendator;
using DeviceLib.FendatorSmart;
using DeviceLib.Uniview;
using DeviceLib.XSecurity;
using Microsoft.Extensions.DependencyInjection;
using TorraTra.Services;
using TorraTra.Tests.Database;
using Xunit;
using static BRAVANIA.DeviceLib.DeviceDataStructure;

namespace TorraTra.Tests.Devices
{
    [Collection("Global")]
    public class DeviceTests
    {
        const string Host = "127.0.0.1";

        /// <summary>The device manager as LoadServiceCollection registers it, with the given brands allowed.</summary>
        static IDeviceManager Manager(params string[] brands)
        {
            var manager = new ServiceCollection().AddSingletonServices().BuildServiceProvider().GetRequiredService<IDeviceManager>();
            foreach (var brand in brands) manager.AllowedBrands[brand] = true;
            return manager;
        }

        static List<GenericEventArgs> AlarmsOf(Device device)
        {
            var alarms = new List<GenericEventArgs>();
            device.AlarmEvent += (sender, args) => alarms.Add(args);
            return alarms;
        }

        // SdkCallbackDispatcher (005) finds the device through WPF view models; these handlers hand
        // each callback to a per-event wrapper of the device as its handlers do.
        [Fact]
        public void UniviewLogsInRaisesAlarmsThroughItsCallbacksAndDisconnects()
        {
            UNVSDK.UNNetSDKCS.Devices.Add(new UNVSDK.UNNetSDKCS.SimulatedDevice { Address = Host, Port = 37001, User = "admin", Password = "pw" });
            var service = (DeviceLibServiceUniview)Manager(Global.UNIVIEW_STRING).CreateDevice(Host, 37001, "admin", "pw", 554, "uv1", DeviceVendorEnum.UNIVIEW);
            var device = (UniviewDevice)service.Device;
            Assert.True(device.IsOnline);
            Assert.Equal(ConnectivityLevel.ONLINE, device.ConnLevel);
            Assert.Equal("uv1", DevicesIdsStore.UniviewIntPtr[device.theDevHandle]);

            var alarms = AlarmsOf(device);
            var intrusions = new List<GenericEventArgs>();
            device.IntrusionEvent += (sender, args) => intrusions.Add(args);
            Assert.True(service.SetAllCallbacks(
                (IntPtr id, ref UNVSDK.UNNetSDKCS.NETDEV_REPORT_INFO_S report, IntPtr buf, int len, IntPtr user) => new SDKWrapperUniview(device).PerformAlarmCallback_v30(id, ref report, buf, len, user, "cb"),
                (id, type, handle, user) => new SDKWrapperUniview(device).PerformExceptionCallBack(id, type, handle, user),
                (IntPtr id, ref UNVSDK.UNNetSDKCS.NETDEV_STRUCT_ALARM_INFO_S info, ref UNVSDK.UNNetSDKCS.NETDEV_STRUCT_DATA_INFO_S data, IntPtr user) => new SDKWrapperUniview(device).PerformStructAlarmCallback(id, ref info, ref data, "cb")));
            Assert.True(device.IsAlarmCallbackRegistered && device.IsExceptionCallbackRegistered);

            var input = new UNVSDK.UNNetSDKCS.NETDEV_REPORT_INFO_S { dwReportType = UNVSDK.UNNetSDKCS.REPORT_TYPE_ALARM, stAlarmInfo = new UNVSDK.UNNetSDKCS.NETDEV_ALARM_INFO_S { dwAlarmType = UNVSDK.UNNetSDKCS.ALARM_TYPE_INPUT, dwChannelID = 2, dwActive = 1 } };
            Assert.True(UNVSDK.UNNetSDKCS.RaiseAlarm(device.theDevHandle, input));
            Assert.Equal(Tuple.Create(2, true, 0), Assert.Single(Assert.Single(alarms).Changeset));
            Assert.Equal(1, device.theAlarmInStatus[1]);
            Assert.True(UNVSDK.UNNetSDKCS.RaiseStructAlarm(device.theDevHandle, new UNVSDK.UNNetSDKCS.NETDEV_STRUCT_ALARM_INFO_S { dwAlarmType = UNVSDK.UNNetSDKCS.STRUCT_ALARM_INTRUSION, dwChannelID = 3 }, default));
            Assert.Equal(3, Assert.Single(Assert.Single(intrusions).Changeset).Item1);
            // The device dropping off reaches the device through the exception callback.
            Assert.True(UNVSDK.UNNetSDKCS.RaiseException(device.theDevHandle, UNVSDK.UNNetSDKCS.EXCEPTION_OFFLINE));
            Assert.False(device.IsOnline);
            Assert.False(service.CheckConnectivity());

            IntPtr handle = device.theDevHandle;
            Assert.True(((IDeviceLibServiceBase)service).DisconnectAndUpdateCounter());
            Assert.False(device.IsLoginOK || device.IsAlarmCallbackRegistered);
            Assert.False(DevicesIdsStore.UniviewIntPtr.ContainsKey(handle));
            Assert.False(UNVSDK.UNNetSDKCS.RaiseAlarm(handle, input));
        }

        // A user name with '@' is a Uniview cloud account; the address names one of its devices.
        [Fact]
        public void UniviewCloudAccountReachesItsListedOnlineDeviceAndReportsOfflineUnlistedAndRefusedOnes()
        {
            UNVSDK.UNNetSDKCS.CloudAccounts.Add(new UNVSDK.UNNetSDKCS.SimulatedCloudAccount { User = "ops@site", Password = "pw", Devices =
            {
                new UNVSDK.UNNetSDKCS.SimulatedCloudDevice { Name = "Door", Serial = "SN-DOOR" },
                new UNVSDK.UNNetSDKCS.SimulatedCloudDevice { Name = "Yard", Serial = "SN-YARD", Online = false }
            } });
            var manager = Manager(Global.UNIVIEW_STRING);
            Device Connect(string address, string password) => manager.CreateDevice(address, 80, "ops@site", password, 554, "uvc-" + address, DeviceVendorEnum.UNIVIEW).Device;

            var door = Connect("Door", "pw");
            Assert.Equal(DeviceStatus.Ok, door.Status);
            Assert.True(door.IsLoginOK && door.IsCloud);
            Assert.Equal(ConnectivityLevel.ONLINE, door.ConnLevel);
            Assert.Equal("SN-DOOR", door.SerialNumber);

            var yard = Connect("Yard", "pw");
            Assert.Equal((DeviceStatus.Unreachable, "SN-YARD", ConnectivityLevel.Cloud), (yard.Status, yard.SerialNumber, yard.ConnLevel));
            var gate = Connect("Gate", "pw");
            Assert.Equal((DeviceStatus.Unreachable, (string)null), (gate.Status, gate.SerialNumber));
            Assert.Equal(DeviceStatus.AuthFailed, Connect("Door", "wrong").Status);
        }

        // Fendator recorders are reached through the Hikvision SDK: the manager builds a Hikvision device for them.
        [Fact]
        public void FendatorLogsInThroughHikvisionAndArmedAlarmsReachTheDeviceUntilItDisconnects()
        {
            var sim = new HCNetSDK.HCNetSDK.SimulatedDevice { Address = Host, Port = 37002, User = "admin", Password = "pw" };
            HCNetSDK.HCNetSDK.Devices.Add(sim);
            var service = Manager(Global.HIKVISION_STRING).CreateDevice(Host, 37002, "admin", "pw", 554, "hk1", DeviceVendorEnum.FENDATOR);
            var device = Assert.IsType<HikvisionDevice>(service.Device);
            Assert.True(device.IsOnline && device.IsAlarmCallbackRegistered);
            Assert.Equal(DeviceStatus.EVERYTHING_OK, device.Status);
            Assert.True(service.CheckConnectivity());

            var alarms = AlarmsOf(device);
            Assert.True(service.Arm());
            HCNetSDK.HCNetSDK.RaiseAlarm(sim, 4, true); // input 4 counted from 0 is channel 5
            Assert.Equal(Tuple.Create(5, true, 0), Assert.Single(Assert.Single(alarms).Changeset));

            Assert.True(((IDeviceLibServiceBase)service).DisconnectAndUpdateCounter());
            Assert.False(device.IsLoginOK);
            HCNetSDK.HCNetSDK.RaiseAlarm(sim, 4, false);
            Assert.Single(alarms);
        }

        [Fact]
        public void FendatorSmartLogsInRaisesAlarmsThroughItsCallbacksAndDisconnects()
        {
            SASMSDK.SASMSDKCS.Devices.Add(new SASMSDK.SASMSDKCS.SimulatedDevice { Address = Host, Port = 37003, User = "admin", Password = "pw" });
            var service = Manager(Global.SAFIRESMART_STRING).CreateDevice(Host, 37003, "admin", "pw", 554, "fs1", DeviceVendorEnum.T_SASM);
            var device = Assert.IsType<FendatorSmartDevice>(service.Device);
            Assert.True(device.IsOnline);
            Assert.Equal(ConnectivityLevel.ONLINE, device.ConnLevel);
            Assert.Equal("fs1", DevicesIdsStore.FendatorSmart[device.LoginId]);

            var alarms = AlarmsOf(device);
            Assert.True(service.SetAllCallbacks(
                (command, id, buf, len, user) => new SDKWrapperFendatorSmart(device).PerformAlarmCallback(command, id, buf, len, user),
                (type, id, handle, user) => new SDKWrapperFendatorSmart(device).PerformExceptionCallback(type, id, handle, user)));
            Assert.True(service.Arm());
            Assert.True(SASMSDK.SASMSDKCS.RaiseAlarmMessage(device.LoginId, SASMSDK.SASMSDKCS.COMM_ALARM_INPUT, new byte[] { 0, 1, 0 }));
            Assert.Equal(Tuple.Create(2, true, 0), Assert.Single(Assert.Single(alarms).Changeset)); // channels count from 1
            Assert.True(SASMSDK.SASMSDKCS.RaiseException(device.LoginId, SASMSDK.SASMSDKCS.EXCEPTION_DISCONNECTED));
            Assert.False(device.IsOnline);

            Assert.True(((IDeviceLibServiceBase)service).DisconnectAndUpdateCounter());
            Assert.False(device.IsLoginOK);
            Assert.False(service.CheckConnectivity());
        }

        /// <summary>A wrong password leaves the manager's attempt not connected, with the SDK's own error text.</summary>
        [Theory]
        [InlineData(DeviceVendorEnum.UNIVIEW, 37011, "User name or password error")]
        [InlineData(DeviceVendorEnum.HIKVISION, 37012, "User name or password is wrong")]
        [InlineData(DeviceVendorEnum.T_SASM, 37013, "Wrong user name or password")]
        public void AWrongPasswordIsRefusedWithTheSdkErrorText(DeviceVendorEnum vendor, int port, string errorText)
        {
            string brand;
            switch (vendor)
            {
                case DeviceVendorEnum.UNIVIEW:
                    brand = Global.UNIVIEW_STRING;
                    UNVSDK.UNNetSDKCS.Devices.Add(new UNVSDK.UNNetSDKCS.SimulatedDevice { Address = Host, Port = port, User = "admin", Password = "pw" });
                    break;
                case DeviceVendorEnum.HIKVISION:
                    brand = Global.HIKVISION_STRING;
                    HCNetSDK.HCNetSDK.Devices.Add(new HCNetSDK.HCNetSDK.SimulatedDevice { Address = Host, Port = port, User = "admin", Password = "pw" });
                    break;
                default:
                    brand = Global.SAFIRESMART_STRING;
                    SASMSDK.SASMSDKCS.Devices.Add(new SASMSDK.SASMSDKCS.SimulatedDevice { Address = Host, Port = port, User = "admin", Password = "pw" });
                    break;
            }

            var service = Manager(brand).CreateDevice(Host, port, "admin", "wrong", 554, "bad", vendor);
            var device = service.Device;
            Assert.False(device.IsLoginOK || device.IsOnline);
            Assert.Equal(DeviceStatus.AuthFailed, device.Status);
            Assert.Equal(ConnectivityLevel.None, device.ConnLevel);

            SDKWrapperBase wrapper = vendor switch
            {
                DeviceVendorEnum.UNIVIEW => new SDKWrapperUniview(device),
                DeviceVendorEnum.HIKVISION => new SDKWrapperHikvision(device),
                _ => new SDKWrapperFendatorSmart(device)
            };
            Assert.EndsWith(" - " + errorText, wrapper.GetSDKLastErrorMessage("test"));
        }

        // A device without a chosen vendor is tried with every allowed SDK at once; only the SDK that
        // answers at the address counts, and a refusal or an address no SDK answers stays unconnected.
        [Fact]
        public void AnUnknownVendorIsFoundByTheSdkThatAnswersAtItsAddress()
        {
            UNVSDK.UNNetSDKCS.Devices.Add(new UNVSDK.UNNetSDKCS.SimulatedDevice { Address = Host, Port = 37031, User = "admin", Password = "uv" });
            HCNetSDK.HCNetSDK.Devices.Add(new HCNetSDK.HCNetSDK.SimulatedDevice { Address = Host, Port = 37032, User = "admin", Password = "hk" });
            SASMSDK.SASMSDKCS.Devices.Add(new SASMSDK.SASMSDKCS.SimulatedDevice { Address = Host, Port = 37033, User = "admin", Password = "fs" });
            var manager = Manager(Global.UNIVIEW_STRING, Global.HIKVISION_STRING, Global.SAFIRESMART_STRING);
            Device Found(int port, string password) => manager.CreateDevice(Host, port, "admin", password, 554, "auto", DeviceVendorEnum.UNKNOWN).Device;

            Assert.True(Assert.IsType<UniviewDevice>(Found(37031, "uv")).IsOnline);
            Assert.True(Assert.IsType<HikvisionDevice>(Found(37032, "hk")).IsOnline);
            Assert.True(Assert.IsType<FendatorSmartDevice>(Found(37033, "fs")).IsOnline);

            var refused = Found(37031, "wrong");
            Assert.False(refused.IsOnline || refused.IsLoginOK);
            Assert.Equal(ConnectivityLevel.None, refused.ConnLevel);
            Assert.Equal(ConnectivityLevel.None, Found(37039, "uv").ConnLevel);
        }

        // The XSecurity service and wrapper make no connection (Connect returns false); a session
        // opened on the stand-in is listened to and its alarm inputs are read by CheckStatus.
        [Fact]
        public void XSecurityMakesNoConnectionButListensToAnOpenSessionAndReadsItsAlarmInputs()
        {
            var sim = DHNetSDK.SimulatedDHDevices.Add(Host, 37004, "admin", "pw");
            var device = new XSecurityDevice();
            Assert.False(new DeviceLibServiceXSecurity(device).Connect());

            var wrapper = new SDKWrapperXSecurity { Device = device };
            Assert.Equal(-1, DHNetSDK.SimulatedDHDevices.Login(Host, 37004, "admin", "wrong"));
            Assert.EndsWith(" - Wrong user or password", wrapper.GetSDKLastErrorMessage("test"));

            device.LoginId = DHNetSDK.SimulatedDHDevices.Login(Host, 37004, "admin", "pw");
            Assert.True(wrapper.Arm());
            Assert.True(DHNetSDK.SimulatedDHDevices.IsListening(device.LoginId));

            device.theAlarmInStatus = new byte[DHNetSDK.DHClient.DH_MAX_CHANNUM];
            device.theChannelVLossStatus = new byte[DHNetSDK.DHClient.DH_MAX_CHANNUM];
            device.theChannelVMaskingStatus = new byte[16];
            device.theDiskErrorStatus = new byte[2];
            device.SetConnLevel(ConnectivityLevel.Normal);
            sim.AlarmIn[5] = 1;
            sim.DiskStatus = new byte[] { 0x12 };
            wrapper.CheckStatus();
            Assert.Equal(1, device.theAlarmInStatus[5]);
            Assert.Equal(new byte[] { 1, 0 }, device.theDiskErrorStatus);
            Assert.Equal(1, device.theMissingDisks);

            Assert.True(wrapper.Disarm());
            Assert.False(DHNetSDK.SimulatedDHDevices.IsListening(device.LoginId));
        }

        // A poll that finds fewer disks than tracked counts the rest as missing; once all are back none is.
        [Fact]
        public void FendatorStatusPollCountsMissingDisksUntilTheyAreBack()
        {
            var sim = new HCNetSDK.HCNetSDK.SimulatedDevice { Address = Host, Port = 37005, User = "admin", Password = "pw" };
            HCNetSDK.HCNetSDK.Devices.Add(sim);
            var device = new FendatorDevice { LoginId = HCNetSDK.HCNetSDK.Login(Host, 37005, "admin", "pw") };
            device.theDiskErrorStatus = new byte[HCNetSDK.HCNetSDK.DISK_SLOTS];
            device.theChannelVLossStatus = new byte[HCNetSDK.HCNetSDK.CHANNEL_SLOTS];
            device.SetConnLevel(ConnectivityLevel.SDKAndPingChannel);
            var wrapper = new SDKWrapperFendator(device);
            Array.Fill(sim.DiskVolumes, 1000u, 0, HCNetSDK.HCNetSDK.DISK_SLOTS - 2);

            wrapper.CheckStatus();
            Assert.Equal(2, device.theMissingDisks);
            Array.Fill(sim.DiskVolumes, 1000u);
            wrapper.CheckStatus();
            Assert.Equal(0, device.theMissingDisks);
        }

        // The camera's on-screen time, here in January, is the time an online camera reports.
        [Fact]
        public void EzvizOnlineCameraReportsItsOnScreenTime()
        {
            string token = HKNetSDKCS.EzvizNetSDKCS.AddApp("app-key-osd", "secret-osd");
            HKNetSDKCS.EzvizNetSDKCS.AddDevice(token, "EZ0100");
            Assert.Equal(0, HKNetSDKCS.EzvizNetSDKCS.OpenSDK_SetAccessToken(token));
            var device = new EzvizDevice("EZ0100", token, "osd-session", "ez-osd");
            device.SetStatus(DeviceStatus.Online);
            var cameraTime = new DateTime(2026, 1, 15, 8, 30, 5);
            var clock = HKNetSDKCS.EzvizNetSDKCS.Clock;
            HKNetSDKCS.EzvizNetSDKCS.Clock = () => cameraTime;
            try { Assert.Equal(cameraTime, new SDKWrapperEzviz(device).GetCurrentTimeFromSDK()); }
            finally { HKNetSDKCS.EzvizNetSDKCS.Clock = clock; HKNetSDKCS.EzvizNetSDKCS.OpenSDK_Logout(); }
        }

        sealed class EzvizSession : EzvizCloudCoordinator.IEzvizSessionHost
        {
            public bool EnabledOpenSDK { get; set; }
            public bool EzvizSessionEnabled { get; set; }
            public ViewModel.DeviceViewModel RootEzvizDevice { get; set; }
        }

        // Connect asks the token of the address in Ezviz_Token_Url, here the stand-in's endpoint; the
        // app key and secret are those a licence's quotas give, with the EZVIZ brand allowed.
        [Fact]
        public void EzvizAccountConnectsWithItsAppKeyAndSecretAndListsItsCloudDevices()
        {
            string token = HKNetSDKCS.EzvizNetSDKCS.AddApp("app-key-1", "secret-1");
            HKNetSDKCS.EzvizNetSDKCS.AddDevice(token, "EZ0001", "Door");
            var garden = HKNetSDKCS.EzvizNetSDKCS.AddDevice(token, "EZ0002", "Garden");
            try
            {
                DatabaseTests.DevConfig($"{{\"Ezviz_Token_Url\": \"http://127.0.0.1:{DatabaseTests.FreePort()}/api/lapp/token/get\"}}");
                var manager = Manager(Global.EZVIZ_STRING);
                ViewModel.DeviceViewModel.SetUnitTestDeviceManager(manager);
                var licensing = new ViewModel.LicensingViewModel { AppKey = "app-key-1", SecretKey = "secret-1" };
                var coordinator = new EzvizCloudCoordinator(licensing, new ViewModel.ServerViewModel(), () => { }, manager);
                var session = new EzvizSession();
                coordinator.EzvizConnect(session);
                Assert.True(session.EzvizSessionEnabled);
                var devices = session.RootEzvizDevice.GetSubEzvizDevices();
                Assert.Equal(new[] { "EZ0001", "EZ0002" }, devices.Select(d => d.DeviceID));
                Assert.Equal("Garden", devices[1].FriendlyName);

                var camera = new DeviceLibServiceEzviz(new EzvizDevice("EZ0002", token, null, "ez2"));
                Assert.True(camera.CheckConnectivity());
                garden.Online = false;
                Assert.False(camera.CheckConnectivity());

                licensing.SecretKey = "wrong";
                coordinator.EzvizConnect(session);
                Assert.False(session.EzvizSessionEnabled);
                Assert.Null(session.RootEzvizDevice);
            }
            finally { ViewModel.DeviceViewModel.ClearUnitTestDeviceManager(); DatabaseTests.ClearDevConfig(); }
        }
    }
}
