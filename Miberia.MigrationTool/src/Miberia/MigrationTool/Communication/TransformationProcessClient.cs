namespace Miberia.MigrationTool.Communication
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class TransformationProcessClient : System.ServiceModel.DuplexClientBase<ITransformationProcess>, ITransformationProcess
    {
        public TransformationProcessClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance)
        {
        }

        public TransformationProcessClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName)
        {
        }

        public TransformationProcessClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }

        public TransformationProcessClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }

        public TransformationProcessClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress)
        {
        }

        public void Start(string configurationFileContent)
        {
            base.Channel.Start(configurationFileContent);
        }

        public void Cancel()
        {
            base.Channel.Cancel();
        }

        public void Kill()
        {
            base.Channel.Kill();
        }
    }
}
