/*
 * Disposable contract exposing a Windows device identifier and a memory-usage report that returns
 * an int.
 */
using System;

namespace BRAVANIA.Interfaces
{
    public interface ISystemInformation : IDisposable
    {
        string GetWindowsDeviceId();
        int DisplayMemoryUsageReturnPorts(string sender, bool forceGC);
    }
}
