// Stand-in for the COM interfaces through which Security Center's archiver calls a unit driver
// (UnitDriversInterfaces), written from the driver's attributes and the host's calls.
namespace UnitDriversInterfaces
{
    using System;
    using UnitDriverCommon;

    /// <summary>
    /// What the host asks of a driver before loading it.
    /// </summary>
    public interface IUnitDriverInfo
    {
        void GetDriverInfo(out string driverName, out string version, out string path);
        void GetDriverGuid(out string driverGuid);
        void GetDriverDiscoveryGuid(out string discoveryGuid);
    }

    /// <summary>
    /// What the host calls on a loaded driver; each call answers once its work is done.
    /// </summary>
    public interface IUnitDriver
    {
        ResponseMsg Connect(ConnectParams connectParams);
        ResponseMsg GetCapabilities(Guid unitGuid);
        ResponseMsg SendCommand(Guid unitGuid, Command command);
        ResponseMsg SetConfig(Guid unitGuid, SetConfigParams setConfigParams);
        ResponseMsg Disconnect(Guid unitGuid);
    }

    /// <summary>
    /// The events a driver raises toward the host; the driver raises none.
    /// </summary>
    public interface IUnitDriverEvents
    {
    }
}
