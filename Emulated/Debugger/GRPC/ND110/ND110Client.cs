/*
 * Wraps a code-first gRPC client for the remote ND110 debugger at localhost port 9000, built with
 * protobuf-net.Grpc over the IDebuggerService contract. Connect must succeed before any other
 * call, because Step, Sync and the memory methods all go through client, which stays null until
 * then. Each call blocks on the returned ValueTask, logs any exception to the console and reports
 * failure as false, or as 0 for a read. Step also keeps the remote reply in LastResponse so
 * callers can compare registers afterwards.
 */
using System;
using Grpc.Net.Client;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Client;
using ND110RemoteDebugger.Common;
using Emulated.HW.ND.CPU.ND100;

namespace Emulated.Debugger.GRPC.ND110
{
    internal class ND110Client
    {
        GrpcChannel? channel = null;
        IDebuggerService? client = null;

        /// <summary>
        /// Holds the reply of the most recent successful Step; null means the last Step threw.
        /// </summary>
        public StepResponse LastResponse { get; set; }

        public bool Connect()
        {
            try
            {
                // The channel is created without contacting the server, so it is connected here:
                // an unreachable remote debugger fails within five seconds.
                channel = GrpcChannel.ForAddress("http://localhost:9000");
                // If the timeout expires, Wait throws an AggregateException, which is caught
                // below, and client is not created.
                channel.ConnectAsync(new CancellationTokenSource(5000).Token).Wait();
                client = channel.CreateGrpcService<IDebuggerService>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connection failed: " + ex.ToString());
                return false;
            }
            return true;
        }
        public bool Step(ushort steps, bool rtcInterrupt)
        {
            // Cleared first so a failed call leaves null rather than the previous step's
            // registers.
            LastResponse = null;
            try
            {
                var response = client.Step(new StepRequest
                {
                    Steps = steps,
                    RTCInterrupt = rtcInterrupt
                }).Result;
                LastResponse = response;
                // Success needs the remote to report exactly the requested count; for example,
                // asking for 1 and getting 0 returns false, though LastResponse is still set.
                return (steps == response.Steps);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Call failed: " + ex.ToString());
                return false;
            }
        }
        public bool Sync(Registers regs)
        {
            try
            {
                // STS is sent as the high bits ORed with the low status bits, the same combination
                // CheckRegisters compares against.
                ushort localStsBits = (ushort)(regs.ReadHiBits() | regs.currentRegisters.STS.ReadBits());

                var response = client.Sync(new SyncRequest
                {
                    D = regs.currentRegisters.D,
                    P = regs.currentRegisters.P,
                    B = regs.currentRegisters.B,
                    L = regs.currentRegisters.L,
                    A = regs.currentRegisters.A,
                    T = regs.currentRegisters.T,
                    X = regs.currentRegisters.X,
                    STS = localStsBits
                });

                // Reading Result blocks until the reply arrives; success is judged only by the
                // remote echoing back the local P.
                return (response.Result.P == regs.currentRegisters.P);
            }
            catch (Exception ex)
            {
                Console.WriteLine("SyncCall failed: " + ex.ToString());
                return false;
            }
        }
        public ushort ReadRemoteMemory(int address, bool isApt, ushort pt, bool isPhysicalMemory)
        {
            try
            {
                var response = client.ReadMemory(new ReadMemRequest
                {
                    Address = address,
                    IsAPT = isApt,
                    PageTable = pt,
                    PhysicalMem = isPhysicalMemory,
                });
                // A failed read also returns 0, so 0 cannot be told apart from a stored zero.
                return response.Result.Data;
            }
            catch(Exception ex)
            {
                Console.WriteLine("ReadRemoteMemory failed: " + ex.ToString());
                return 0;
            }
        }
        /// <summary>
        /// Unlike ReadRemoteMemory, the physical-memory flag defaults to true here.
        /// </summary>
        public bool WriteRemoteMemory(int address, ushort value, bool isApt, ushort pt, bool isPhysicalMemory=true)
        {
            try
            {
                var response = client.WriteMemory(new WriteMemRequest
                {
                    Address = address,
                    Value = value,
                    PhysicalMem = isPhysicalMemory,
                    PageTable=pt,
                    IsAPT = isApt,
                }) ;
                return response.Result.WriteSucceeded;
            }
            catch(Exception ex)
            {
                Console.WriteLine("WriteRemoteMemory failed: " + ex.ToString());
            }
            return false;
        }

    }
}
