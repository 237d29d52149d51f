using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ModuleSupport;
using NemesisCore;
using Xunit;

// The library keeps static state (the ConnectionManager singleton, the shared task queue).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NemesisCore.Tests
{
    /// <summary>
    /// Each test gets an initialised ConnectionManager with one simulator; the tester side sends
    /// requests through NotifyRequest and reads the answers its session received.
    /// </summary>
    public abstract unsafe class SimulatorTest : IDisposable
    {
        protected class RecordingCallback : IRequestCallback
        {
            public List<CallbackData> Requests = new List<CallbackData>();
            public void NotifyRequest(CallbackData data) { Requests.Add(data); }
            public void NotifySwitch() { }
        }

        protected const uint Tester = 0x7E0;
        protected readonly RecordingCallback callback = new RecordingCallback();
        protected int simId;
        protected readonly DataManager data;
        protected readonly ResponseManager responses;

        protected SimulatorTest()
        {
            ConnectionManager.Initialize();
            simId = ConnectionManager.Instance.StartSimulator(ConnectionManager.ConnInstructionProtocol.CONN_INST_UDS, ConnectionManager.ConnByteOrder.CONN_BO_MSB, callback);
            data = ConnectionManager.Instance.GetDataManager(simId);
            responses = ConnectionManager.Instance.GetResponseManager(simId);
        }

        public void Dispose()
        {
            ConnectionManager.Uninitialize();
        }

        protected delegate bool RequestHandler(EventData2* request);

        protected bool Send(CallbackData.RequestTypes type, uint[] ids = null, byte[] bytes = null, uint address = 0, uint length = 0, byte addressSize = 4, byte lengthSize = 1, uint source = Tester, int sim = 0)
        {
            return Request(request => ConnectionManager.Instance.NotifyRequest(0 == sim ? simId : sim, request), type, ids, bytes, address, length, addressSize, lengthSize, source);
        }

        /// <summary>
        /// Builds a request in the session layer's layout and hands it to the handler.
        /// </summary>
        protected static bool Request(RequestHandler handler, CallbackData.RequestTypes type, uint[] ids = null, byte[] bytes = null, uint address = 0, uint length = 0, byte addressSize = 4, byte lengthSize = 1, uint source = Tester)
        {
            byte[] items = bytes ?? MemoryMarshal.AsBytes<uint>(ids ?? new uint[0]).ToArray();
            fixed (byte* pointer = items)
            {
                EventData2 request = new EventData2 { Id = source, Type = (int)type, Count = (uint)(bytes?.Length ?? ids?.Length ?? 0), Items = pointer, Address = address, Length = length, AddressSize = addressSize, LengthSize = lengthSize };
                return handler(&request);
            }
        }

        protected List<SessionResponse> Answers()
        {
            return SessionMgr.Received(simId);
        }

        /// <summary>
        /// Gives any answer still on its way the time to arrive, then reads the answers.
        /// </summary>
        protected List<SessionResponse> AnswersAfterAWhile()
        {
            Thread.Sleep(300);
            return Answers();
        }

        /// <summary>
        /// Waits until the session holds at least count answers and the given tasks are idle.
        /// </summary>
        protected List<SessionResponse> WaitForAnswers(int count, params Task[] tasks)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (Answers().Count < count || tasks.Any(task => task.State != Task.TaskState.Idle))
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, $"{Answers().Count} answers, {count} expected");
                Thread.Sleep(1);
            }
            return Answers();
        }

        protected static List<ReadByIDTask.ParameterData_t> Values(uint id, string value)
        {
            return new List<ReadByIDTask.ParameterData_t> { new ReadByIDTask.ParameterData_t { paramID = id, value = value } };
        }

        protected static Dictionary<uint, object> Ids(params uint[] ids)
        {
            return ids.ToDictionary(id => id, id => (object)null);
        }
    }
}
