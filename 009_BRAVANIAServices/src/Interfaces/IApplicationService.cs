namespace BRAVANIA.Services.Interfaces;
public interface IApplicationService
{
    void ForceFinishAnyBRAVANIA(string sender);
    void ForceFinishCurrentBRAVANIA(string sender);
    void RestartBRAVANIA(string sender);
    void RegisterTaskService(string taskName);
    void DeleteTaskService(string taskName);
}
