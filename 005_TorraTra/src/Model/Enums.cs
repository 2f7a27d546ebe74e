// Kinds that the server, period and licence classes name; ServerCommType is stored as its number.
namespace TorraTra
{
    public enum ServerType { Standalone, Manitou, SBN, VDM, S24, Softguard, Avante }

    public enum ServerCommType { Continuous, Discontinuous }
}

namespace TorraTra.Model.Servers
{
    public enum CommType { NONE, CONTINOUS, DISCONTINOUS, TIMEOUT }
}

namespace TorraTra.Model.Periods
{
    public enum PeriodType { Never, Always, Minutely, Hourly, Daily, Weekly }
}
