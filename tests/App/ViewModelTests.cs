using TorraTra.Model.Periods;
using TorraTra.ViewModel;
using Xunit;

namespace TorraTra.Tests.App
{
    [Collection("Global")]
    public class ViewModelTests
    {
        [Fact]
        public void CancelledServerEditRestoresTheServerType()
        {
            var server = new ServerViewModel(ServerType.Manitou);
            server.BeginEdit();
            server.SelectedServer = ServerType.VDM;
            server.CancelEdit();
            Assert.Equal(ServerType.Manitou, server.SelectedServer);
        }

        [Fact]
        public void S24PathsAreSetWithoutAServer()
        {
            var dir = Path.GetTempPath();
            var server = new ServerViewModel(ServerType.S24) { ServerLocalRecPath = dir, ServerLocalLogPath = dir };
            Assert.Equal((dir, dir), (server.ServerLocalRecPath, server.ServerLocalLogPath));
        }

        [Theory]
        [InlineData(ServerType.Manitou)]
        [InlineData(ServerType.SBN)]
        [InlineData(ServerType.VDM)]
        [InlineData(ServerType.Avante)]
        public void ServerPortAbove65535IsRefused(ServerType type)
        {
            var server = new ServerViewModel(type) { ServerAddress = "127.0.0.1", ServerPort = 65535, ServerGatewayID = 1 };
            Assert.True(server.ValidateData());
            server.ServerPort = 65536;
            Assert.False(server.ValidateData());
        }

        [Fact]
        public void ReassignedPeriodForwardsItsChangesOnce()
        {
            var device = new DeviceViewModel("Cam", "D1", "127.0.0.1", 8000, "admin", "pw", "", "", 554, "", false, 0);
            var first = new PeriodViewModel(1, PeriodType.Always);
            var second = new PeriodViewModel(2, PeriodType.Always);
            device.AssignedPeriod = first;
            device.AssignedPeriod = second;
            device.AssignedPeriod = first;
            int raised = 0;
            device.PropertyChanged += (_, a) => { if (a.PropertyName == "AssignedPeriod") raised++; };

            first.PeriodType = PeriodType.Minutely;
            second.PeriodType = PeriodType.Minutely;
            Assert.Equal(1, raised);
        }
    }
}
