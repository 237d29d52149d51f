// Plays the application and the tester against one simulator: the application starts and
// configures it, the tester sends requests through the session layer's entry point and reads
// what the session stand-in received.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using ModuleSupport;
using NemesisCore;

/// <summary>
/// Receives each request that ConnectionManager.NotifyRequest passes to the callback, before the
/// ResponseManager handles it, and prints its type, its ids in hex and its data text. NotifySwitch
/// does nothing.
/// </summary>
class PrintingCallback : IRequestCallback
{
    public void NotifyRequest(CallbackData data)
    {
        Console.WriteLine($"request: {data.Type} ids [{string.Join(", ", data.IdList.ConvertAll(id => $"0x{id:X}"))}] data [{data.Data}]");
    }

    public void NotifySwitch()
    {
    }
}

static unsafe class Program
{
    /// <summary>
    /// Set once by StartSimulator. Send uses it to notify the right simulator and to read the
    /// responses sent on its session.
    /// </summary>
    static int simId;

    static void Main()
    {
        ConnectionManager.Initialize();
        ConnectionManager manager = ConnectionManager.Instance;
        // The simulator must be started before it is configured, because the returned id is the
        // key for its DataManager, ResponseManager and received responses.
        simId = manager.StartSimulator(ConnectionManager.ConnInstructionProtocol.CONN_INST_UDS, ConnectionManager.ConnByteOrder.CONN_BO_MSB, new PrintingCallback());
        DataManager data = manager.GetDataManager(simId);
        ResponseManager responses = manager.GetResponseManager(simId);

        var vin = new List<ReadByIDTask.ParameterData_t> { new ReadByIDTask.ParameterData_t { paramID = 0xF190, value = "VIN0123456789" } };
        var readById = new ReadByIDTask(vin, 0, 0, simId);
        // Each event is paired with the task that answers it. Send waits on that same task object,
        // so the program keeps a reference to each one.
        responses.AddEventTask(new ReadByIdEvent(data, new Dictionary<uint, object> { [0xF190] = null }), readById);
        var readByAddr = new ReadByAddrTask(0x1000, new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, 0, 0, simId);
        responses.AddEventTask(new ReadByAddrEvent(data, 0x1000, 4, 4, 1), readByAddr);
        var refusedWrite = new WriteByIDTask(new List<uint> { 0xF18C }, Task.CommandErrorCode.CMD_ERR_INVALID_PARAMETER, 0, 0, simId);
        responses.AddEventTask(new WriteByIdEvent(data, new Dictionary<uint, string> { [0xF18C] = "" }), refusedWrite);
        // Started only after every event and task has been added, as StartSimulator's contract
        // asks.
        responses.Start();

        // Each request is sent twice, so each event is matched twice and two answers arrive for
        // each kind.
        for (int i = 0; i < 2; i++)
        {
            Send(CallbackData.RequestTypes.ReadById, readById, new uint[] { 0xF190 }, 0);
            Send(CallbackData.RequestTypes.ReadByAddr, readByAddr, new uint[0], 0x1000);
            Send(CallbackData.RequestTypes.WriteById, refusedWrite, new uint[] { 0xF18C }, 0);
        }
        // No task is passed for this id, so Send prints the match result and returns without
        // waiting for a response.
        Send(CallbackData.RequestTypes.ReadById, null, new uint[] { 0xF191 }, 0);

        // Received returns a copy of the responses in the order they were sent.
        foreach (SessionResponse response in SessionMgr.Received(simId))
        {
            Console.WriteLine($"response: {response.Kind} {(response.Positive ? "positive" : "negative " + response.Code)}"
                + $" ids [{string.Join(", ", response.Ids.ConvertAll(id => $"0x{id:X}"))}] values [{string.Join(", ", response.Values)}]"
                + $" address 0x{response.Address:X} bytes [{BitConverter.ToString(response.Bytes)}]");
        }

        Console.WriteLine("configuration:");
        responses.SaveConfiguration(Console.Out);

        manager.StopSimulator(simId);
        ConnectionManager.Uninitialize();
    }

    /// <summary>
    /// Sends one request from the tester and, when a task answers it, waits for that answer.
    /// </summary>
    static void Send(CallbackData.RequestTypes type, Task answeringTask, uint[] ids, uint address)
    {
        // The count taken before sending lets the loop below see when a new response has arrived.
        int answered = SessionMgr.Received(simId).Count;
        // Pinning the array keeps Items valid while NotifyRequest reads the ids. The pointer is
        // not used after this block.
        fixed (uint* items = ids)
        {
            // For ReadById and WriteById, NotifyRequest reads Count ids from Items. For other
            // kinds it uses Address, so the ReadByAddr call passes an empty array.
            EventData2 request = new EventData2 { Id = 0x7E0, Type = (int)type, Count = (uint)ids.Length, Items = (byte*)items, Address = address, Length = 4, AddressSize = 4, LengthSize = 1 };
            bool matched = ConnectionManager.Instance.NotifyRequest(simId, &request);
            Console.WriteLine(matched ? "  matched" : "  matched nothing");
        }
        // Waits until a new response has been received and the answering task is back to Idle, so
        // the next request is not sent while the task is still working.
        while (null != answeringTask && (SessionMgr.Received(simId).Count == answered || answeringTask.State != Task.TaskState.Idle))
        {
            Thread.Sleep(1);
        }
    }
}
