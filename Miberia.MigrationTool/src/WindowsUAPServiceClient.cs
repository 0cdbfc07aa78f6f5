using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading.Tasks;

[DebuggerStepThrough]
[GeneratedCode("System.ServiceModel", "4.0.0.0")]
public class WindowsUAPServiceClient : ClientBase<IWindowsUAPService>, IWindowsUAPService
{
    public WindowsUAPServiceClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) :
            base(binding, remoteAddress)
    {
    }

    public string GetLastVersion()
    {
        return base.Channel.GetLastVersion();
    }

    public Task<string> GetLastVersionAsync()
    {
        return base.Channel.GetLastVersionAsync();
    }

    public bool CreateVersion(string version)
    {
        return base.Channel.CreateVersion(version);
    }

    public Task<bool> CreateVersionAsync(string version)
    {
        return base.Channel.CreateVersionAsync(version);
    }
}
