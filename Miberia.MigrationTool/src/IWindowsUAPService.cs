using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[ServiceContract(ConfigurationName = "IWindowsUAPService")]
public interface IWindowsUAPService
{

    [OperationContract(Action = "http://tempuri.org/IWindowsUAPService/GetLastVersion", ReplyAction = "http://tempuri.org/IWindowsUAPService/GetLastVersionResponse")]
    string GetLastVersion();

    [OperationContract(Action = "http://tempuri.org/IWindowsUAPService/GetLastVersion", ReplyAction = "http://tempuri.org/IWindowsUAPService/GetLastVersionResponse")]
    Task<string> GetLastVersionAsync();

    [OperationContract(Action = "http://tempuri.org/IWindowsUAPService/CreateVersion", ReplyAction = "http://tempuri.org/IWindowsUAPService/CreateVersionResponse")]
    bool CreateVersion(string version);

    [OperationContract(Action = "http://tempuri.org/IWindowsUAPService/CreateVersion", ReplyAction = "http://tempuri.org/IWindowsUAPService/CreateVersionResponse")]
    Task<bool> CreateVersionAsync(string version);
}
