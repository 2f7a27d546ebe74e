/*
 * Copies server settings from a loosely typed dictionary onto a ServerViewModel, one known key at
 * a time.
 */
using System;
using System.Collections.Generic;
using TorraTra.ViewModel;

namespace TorraTra.Services
{
    /// <summary>
    /// Maps a dictionary (from DB/JSON) of Server properties to a <see cref="ServerViewModel"/>.
    /// </summary>
    public static class ServerConfigMapper
    {
        /// <summary>
        /// A null dictionary or view model does nothing. A key that is absent or null leaves its
        /// property unchanged, so partial data updates only what it carries. Numbers and booleans
        /// go through Convert, so a string "5000" or a boxed long 5000 both set ServerPort to 5000.
        /// An unparseable string throws FormatException after the earlier keys have already been
        /// applied.
        /// </summary>
        public static void ApplyFromDictionary(Dictionary<string, object>? serverData, ServerViewModel server)
        {
            if (serverData == null || server == null)
                return;

            if (serverData.TryGetValue("ServerAddress", out var address) && address != null)
                server.ServerAddress = address.ToString()!;

            if (serverData.TryGetValue("ServerPort", out var port) && port != null)
                server.ServerPort = Convert.ToInt32(port);

            if (serverData.TryGetValue("ServerGatewayID", out var gatewayId) && gatewayId != null)
                server.ServerGatewayID = Convert.ToInt32(gatewayId);

            if (serverData.TryGetValue("ServerCommType", out var commType) && commType != null)
                server.ServerCommType = (ServerCommType)Convert.ToInt32(commType);

            if (serverData.TryGetValue("ServerTestID", out var testId) && testId != null)
                server.ServerTestID = testId.ToString()!;

            if (serverData.TryGetValue("ServerTestFrequency", out var testFreq) && testFreq != null)
                server.ServerTestFrequency = Convert.ToInt32(testFreq);

            // The keys LocalLogPath and LocalRecPath feed properties whose names carry a Server
            // prefix.
            if (serverData.TryGetValue("LocalLogPath", out var localLogPath) && localLogPath != null)
                server.ServerLocalLogPath = localLogPath.ToString()!;

            if (serverData.TryGetValue("LocalRecPath", out var localRecPath) && localRecPath != null)
                server.ServerLocalRecPath = localRecPath.ToString()!;

            if (serverData.TryGetValue("SyslogEnabled", out var syslog) && syslog != null)
                server.SyslogEnabled = Convert.ToBoolean(syslog);
        }
    }
}
