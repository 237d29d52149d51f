using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using ModuleSupport;

namespace NemesisCore
{
    public partial class ConnectionManager
    {
        /// <summary>
        /// Opens the simulator's session and creates its native instance, which holds the caller's
        /// callback, its DataManager and its ResponseManager. The caller configures the simulator
        /// and then starts its ResponseManager.
        /// </summary>
        public unsafe int StartSimulator(ConnInstructionProtocol protocol, ConnByteOrder byteOrder, IRequestCallback callback)
        {
            Monitor.Enter(simulatorInfoMap);
            int simId = ++simIdCounter;
            ConnectionSlot slot = new ConnectionSlot();
            slot.connectionHandle = Module1.SessionStart(simId, (int)protocol);
            // The native instance keeps the callback entry through a GC handle, freed by DeleteSimInfo.
            NativeLayout.CallbackEntry callbackEntry = new NativeLayout.CallbackEntry();
            callbackEntry.Callback = callback;
            slot.instanceHandle = (NativeLayout*)Module1.@new((UInt32)sizeof(NativeLayout));
            *(IntPtr*)slot.instanceHandle = GCHandle.ToIntPtr(GCHandle.Alloc(callbackEntry));
            slot.dataManager = new DataManager(slot.connectionHandle, byteOrder);
            slot.responseManager = new ResponseManager(simId);
            slot.protocol = protocol;
            simulatorInfoMap[simId] = slot;
            Monitor.Exit(simulatorInfoMap);

            return simId;
        }

        /// <summary>
        /// Called by the session layer for each request it receives: tells the caller's callback,
        /// then hands the request to the simulator's ResponseManager. True when an event matched.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe Boolean NotifyRequest(int simId, EventData2* reqData)
        {
            ConnectionSlot slot;
            Monitor.Enter(simulatorInfoMap);
            try { slot = simulatorInfoMap[simId]; }
            finally { Monitor.Exit(simulatorInfoMap); }

            NativeLayout.CallbackEntry callbackEntry = (NativeLayout.CallbackEntry)GCHandle.FromIntPtr(*(IntPtr*)slot.instanceHandle).Target;
            if (null != callbackEntry.Callback && null != reqData)
            {
                CallbackData.RequestTypes type = (CallbackData.RequestTypes)reqData->Type;
                List<UInt32> idList = new List<UInt32>();
                String data = "";
                if (CallbackData.RequestTypes.ReadById == type || CallbackData.RequestTypes.WriteById == type)
                    idList.AddRange(new ReadOnlySpan<UInt32>(reqData->Items, (int)reqData->Count).ToArray());
                else if (CallbackData.RequestTypes.Service != type)
                    idList.Add(reqData->Address);
                if (CallbackData.RequestTypes.Service == type || CallbackData.RequestTypes.WriteByAddr == type)
                    data = BitConverter.ToString(new ReadOnlySpan<byte>(reqData->Items, (int)reqData->Count).ToArray());

                callbackEntry.CallbackPayload = new CallbackData(DateTime.Now, type, idList, data);
                callbackEntry.Callback.NotifyRequest(callbackEntry.CallbackPayload);
            }
            return slot.responseManager.HandleRequestData(reqData);
        }

        /// <summary>
        /// Hands a response to the simulator's session, which sends it to the tester.
        /// </summary>
        public unsafe void SendResponseData(int simId, NativeResponseData* response)
        {
            SessionMgr* session;
            Monitor.Enter(simulatorInfoMap);
            try { session = simulatorInfoMap[simId].connectionHandle; }
            finally { Monitor.Exit(simulatorInfoMap); }

            if (null == session)
                throw new NemesisException("Simulation not started", NemesisExceptionCode_t.NEMESIS_ERR_SIMULATION_NOT_STARTED, NemesisErrorType_t.NEMESIS_ERR_SIMULATION, "ConnectionManager.cpp", 318);
            Module1.SessionSend(session, response);
        }

        unsafe void DeleteSimInfo(int simId)
        {
            Monitor.Enter(simulatorInfoMap);
            ConnectionSlot slot = simulatorInfoMap[simId];
            Monitor.Exit(simulatorInfoMap);

            // Stopped outside the map's lock: the last manager to stop waits for the serving
            // thread, which may be looking up a simulator.
            slot.responseManager.Stop();

            Monitor.Enter(simulatorInfoMap);
            GCHandle.FromIntPtr(*(IntPtr*)slot.instanceHandle).Free();
            Module1.delete(slot.instanceHandle, (UInt32)sizeof(NativeLayout));
            simulatorInfoMap.Remove(simId);
            Monitor.Exit(simulatorInfoMap);
        }
    }
}
