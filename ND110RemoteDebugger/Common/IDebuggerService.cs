/*
 * Defines the code-first gRPC contract, through protobuf-net.Grpc attributes, for the remote
 * debugger: four unary operations, each taking one request message and returning its response
 * asynchronously.
 */
using ProtoBuf;
using System.ServiceModel;

namespace ND110RemoteDebugger.Common
{
    [ServiceContract]
    public interface IDebuggerService
    {
        [OperationContract]
        ValueTask<StepResponse> Step(StepRequest request);

        [OperationContract]
        ValueTask<SyncResponse> Sync(SyncRequest request);

        [OperationContract]
        ValueTask<ReadMemResponse> ReadMemory(ReadMemRequest request);
        [OperationContract]
        ValueTask<WriteMemResponse> WriteMemory(WriteMemRequest request);

    }
}
