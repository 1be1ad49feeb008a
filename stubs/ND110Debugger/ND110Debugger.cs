// Stand-in for the ND-110's remote debugger service (a device, not rebuilt here). It serves the
// project's IDebuggerService contract over plain HTTP/2 gRPC and holds an ND-110's registers and
// memory: Sync loads the registers, Step answers them and echoes the steps asked (it executes
// nothing), ReadMemory and WriteMemory read and write its memory.
using Microsoft.AspNetCore.Server.Kestrel.Core;
using ND110RemoteDebugger.Common;
using ProtoBuf.Grpc.Server;

namespace ND110Debugger
{
    public class DebuggerService : IDebuggerService
    {
        readonly object sync = new object();
        SyncRequest registers = new SyncRequest();
        readonly Dictionary<int, ushort> memory = new Dictionary<int, ushort>();

        public ValueTask<SyncResponse> Sync(SyncRequest request)
        {
            lock (sync)
                registers = request;
            return ValueTask.FromResult(new SyncResponse { P = request.P });
        }

        public ValueTask<StepResponse> Step(StepRequest request)
        {
            lock (sync)
                return ValueTask.FromResult(new StepResponse
                {
                    D = registers.D, P = registers.P, B = registers.B, L = registers.L,
                    A = registers.A, T = registers.T, X = registers.X, STS = registers.STS,
                    Steps = (ushort)request.Steps,
                });
        }

        public ValueTask<ReadMemResponse> ReadMemory(ReadMemRequest request)
        {
            lock (sync)
                return ValueTask.FromResult(new ReadMemResponse { Data = memory.GetValueOrDefault(request.Address) });
        }

        public ValueTask<WriteMemResponse> WriteMemory(WriteMemRequest request)
        {
            lock (sync)
                memory[request.Address] = request.Value;
            return ValueTask.FromResult(new WriteMemResponse { WriteSucceeded = true });
        }
    }

    public static class ND110DebuggerServer
    {
        /// <summary>
        /// Builds the server on http://localhost:9000, where the client calls.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(9000, o => o.Protocols = HttpProtocols.Http2));
            builder.Services.AddCodeFirstGrpc();
            builder.Services.AddSingleton<DebuggerService>(); // one ND-110 per server
            var app = builder.Build();
            app.MapGrpcService<DebuggerService>();
            return app;
        }

        public static void Main(string[] args)
        {
            Build(args).Run();
        }
    }
}
