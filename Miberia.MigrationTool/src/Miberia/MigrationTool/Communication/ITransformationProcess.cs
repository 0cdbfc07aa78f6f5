using System.CodeDom.Compiler;
using System.ServiceModel;
using Zenletia.Common.TaskController.Tools.ProgressReporter;

namespace Miberia.MigrationTool.Communication
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "ITransformationProcess", CallbackContract = typeof(ITransformationProcessCallback))]
    public interface ITransformationProcess
    {
        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/ITransformationProcess/Start")]
        void Start(string configurationFileContent);

        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/ITransformationProcess/Cancel")]
        void Cancel();

        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/ITransformationProcess/Kill")]
        void Kill();
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public interface ITransformationProcessCallback
    {
        [OperationContract(Action = "http://tempuri.org/ITransformationProcess/Report", ReplyAction = "http://tempuri.org/ITransformationProcess/ReportResponse")]
        void Report(TaskProgressData t);
    }
}
