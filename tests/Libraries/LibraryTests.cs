using BRAVANIA;
using TorraTra.Tests.Database;
using Xunit;

namespace TorraTra.Tests.Libraries
{
    [Collection("Global")]
    public class LibraryTests
    {
        // Without either settings file the first load finds nothing and must still finish.
        [Fact]
        public void SettingsLoadWithoutAnySettingsFile()
        {
            var userFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "GlobalValuesUser.json");
            File.Move(userFile, userFile + ".away");
            try
            {
                DatabaseTests.DevConfig("{}");
                Assert.Null(Global.GetGlobalConfig("Sqs_Queue"));
                Assert.False(Global.IsSqsEnabled);
            }
            finally { File.Move(userFile + ".away", userFile); DatabaseTests.ClearDevConfig(); }
        }
    }
}
