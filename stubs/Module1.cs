// STAND-IN for the native half of this library (Module1 and the ModuleSupport / RequestCode
// types) and the datalink device behind it, which can't be had here. Only the members that the
// managed code calls are present. Memory calls really allocate and free, ConstructResponse really
// fills the response, the trace log really writes its file, and each session keeps, for the
// tester side, the responses sent on it. Session start-up and shut-down calls do nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ModuleSupport;
using RequestCode;

namespace RequestCode
{
    /// <summary>
    /// Negative response codes; a task's own error code is carried as its number.
    /// </summary>
    public enum ErrorKind
    {
        UDS_NRC_CONDITIONS_NOT_CORRECT = 0x22,
        UDS_NRC_REQUEST_OUT_OF_RANGE = 0x31
    };
}

namespace ModuleSupport
{
    public enum LogType { FILE_LOG };

    /// <summary>
    /// A request as the session layer hands it over; the layout is in shared/DESIGN.md.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public unsafe struct EventData2
    {
        [FieldOffset(0)] public UInt32 Id;
        [FieldOffset(4)] public Int32 Type;
        [FieldOffset(8)] public UInt32 Count;
        [FieldOffset(12)] public byte* Items;
        [FieldOffset(20)] public UInt32 Address;
        [FieldOffset(24)] public UInt32 Length;
        [FieldOffset(28)] public byte AddressSize;
        [FieldOffset(29)] public byte LengthSize;
    }

    /// <summary>
    /// The 44-byte response that ConstructResponse fills; it owns copies of what it carries.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 44)]
    public unsafe struct NativeRequest
    {
        public enum ResponseKind { Parameters, Values, Address, Service };

        [StructLayout(LayoutKind.Sequential)]
        public struct NativeParameter
        {
            public UInt32 Id;
            public UInt32 Status;
        }

        [FieldOffset(0)] public ResponseKind Kind;
        [FieldOffset(4)] public ErrorKind Code;
        [FieldOffset(8)] public UInt32 Count;
        [FieldOffset(12)] public UInt32 Length;
        [FieldOffset(16)] public void* Items;
        [FieldOffset(24)] public void* Data;
        [FieldOffset(32)] public UInt32 Address;
        [FieldOffset(36)] public byte Status;
    }

    [StructLayout(LayoutKind.Sequential, Size = 44)]
    public struct NativeResponseData
    {
    }

    /// <summary>
    /// What the tester side reads back of one response.
    /// </summary>
    public class SessionResponse
    {
        public NativeRequest.ResponseKind Kind;
        public bool Positive;
        public ErrorKind Code;
        public byte Status;
        public List<UInt32> Ids = new List<UInt32>();
        public List<String> Values = new List<String>();
        public UInt32 Address;
        public UInt32 Length;
        public byte[] Bytes = new byte[0];
        public byte[] ServiceIds = new byte[0];
    }

    /// <summary>
    /// One simulator's session with the datalink device.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SessionMgr
    {
        public Int32 SimId;
        public Int32 Protocol;

        static readonly Dictionary<Int32, List<SessionResponse>> received = new Dictionary<Int32, List<SessionResponse>>();

        internal static void Keep(Int32 simId, SessionResponse response)
        {
            lock (received)
            {
                if (!received.ContainsKey(simId))
                    received[simId] = new List<SessionResponse>();
                received[simId].Add(response);
            }
        }

        /// <summary>
        /// The tester side: the responses sent on the simulator's session so far, in order.
        /// </summary>
        public static List<SessionResponse> Received(Int32 simId)
        {
            lock (received)
            {
                return received.ContainsKey(simId) ? new List<SessionResponse>(received[simId]) : new List<SessionResponse>();
            }
        }
    }
}

namespace NemesisCore
{
    public static unsafe class Module1
    {
        static readonly object traceLock = new object();
        static StreamWriter traceLog;

        public static void SessionMgrInitialize(LogType logType) { }
        public static void ClipMgrInit() { }
        public static void SessionMgrDeInitialize() { }
        public static void FlNotifyEngineShutDown() { }
        public static void CMMgrSndSvrcMntState() { }

        public static UInt32 GetTickCount()
        {
            return (UInt32)Environment.TickCount;
        }

        public static void* @new(UInt32 size)
        {
            return NativeMemory.AllocZeroed(size);
        }

        public static void delete(void* pointer, UInt32 size)
        {
            NativeMemory.Free(pointer);
        }

        public static void* AllocateArray(UInt32 size)
        {
            return NativeMemory.AllocZeroed(size);
        }

        public static SessionMgr* SessionStart(Int32 simId, Int32 protocol)
        {
            SessionMgr* session = (SessionMgr*)@new((UInt32)sizeof(SessionMgr));
            session->SimId = simId;
            session->Protocol = protocol;
            return session;
        }

        public static void SessionStop(SessionMgr* session)
        {
            delete(session, (UInt32)sizeof(SessionMgr));
        }

        /// <summary>
        /// Sends the response to the tester: the session keeps what it carries, and the response
        /// with its copies is freed.
        /// </summary>
        public static void SessionSend(SessionMgr* session, NativeResponseData* data)
        {
            NativeRequest* response = (NativeRequest*)data;
            SessionResponse sent = new SessionResponse();
            sent.Kind = response->Kind;
            sent.Code = response->Code;
            sent.Positive = 0 == (int)response->Code;
            sent.Status = response->Status;
            sent.Address = response->Address;
            sent.Length = response->Length;
            if (NativeRequest.ResponseKind.Service == response->Kind)
                sent.ServiceIds = new ReadOnlySpan<byte>(response->Items, (int)response->Count).ToArray();
            else
                for (int i = 0; i < response->Count; i++)
                    sent.Ids.Add(((NativeRequest.NativeParameter*)response->Items)[i].Id);
            if (NativeRequest.ResponseKind.Values == response->Kind)
            {
                for (int i = 0; i < response->Count; i++)
                {
                    sent.Values.Add(new String(((sbyte**)response->Data)[i]));
                    NativeMemory.Free(((sbyte**)response->Data)[i]);
                }
            }
            else if (null != response->Data)
            {
                sent.Bytes = new ReadOnlySpan<byte>(response->Data, (int)response->Length).ToArray();
            }
            NativeMemory.Free(response->Items);
            NativeMemory.Free(response->Data);
            delete(response, 44u);
            SessionMgr.Keep(session->SimId, sent);
        }

        static void* Copy(void* source, UInt32 size)
        {
            void* copy = AllocateArray(size);
            if (null != source)
                Buffer.MemoryCopy(source, copy, size, size);
            return copy;
        }

        static NativeRequest* Fill(NativeRequest* response, NativeRequest.ResponseKind kind, ErrorKind code, UInt32 count, NativeRequest.NativeParameter* parameters)
        {
            response->Kind = kind;
            response->Code = code;
            response->Count = count;
            response->Items = Copy(parameters, count * (UInt32)sizeof(NativeRequest.NativeParameter));
            return response;
        }

        /// <summary>
        /// Positive response over a list of parameters.
        /// </summary>
        public static NativeRequest* ConstructResponse(NativeRequest* response, UInt32 count, NativeRequest.NativeParameter* parameters, byte status)
        {
            Fill(response, NativeRequest.ResponseKind.Parameters, 0, count, parameters);
            response->Status = status;
            return response;
        }

        /// <summary>
        /// Negative response with its code, over a list of parameters (which may be empty).
        /// </summary>
        public static NativeRequest* ConstructResponse(NativeRequest* response, UInt32 count, NativeRequest.NativeParameter* parameters, ErrorKind nrc)
        {
            return Fill(response, NativeRequest.ResponseKind.Parameters, nrc, count, parameters);
        }

        /// <summary>
        /// Positive response: each parameter with its value as text.
        /// </summary>
        public static NativeRequest* ConstructResponse(NativeRequest* response, UInt32 count, NativeRequest.NativeParameter* parameters, sbyte** values)
        {
            Fill(response, NativeRequest.ResponseKind.Values, 0, count, parameters);
            sbyte** copies = (sbyte**)AllocateArray(count * (UInt32)sizeof(sbyte*));
            for (int i = 0; i < count; i++)
            {
                UInt32 length = (UInt32)MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)values[i]).Length + 1;
                copies[i] = (sbyte*)Copy(values[i], length);
            }
            response->Data = copies;
            return response;
        }

        /// <summary>
        /// Positive response: an address with its length and, where given, its data bytes.
        /// </summary>
        public static NativeRequest* ConstructResponse(NativeRequest* response, UInt32 address, byte* data, UInt32 length)
        {
            response->Kind = NativeRequest.ResponseKind.Address;
            response->Address = address;
            response->Length = length;
            response->Data = (null != data) ? Copy(data, length) : null;
            return response;
        }

        /// <summary>
        /// Service response: its type, service ids and bytes; negative when it carries a code.
        /// </summary>
        public static NativeRequest* ConstructResponse(NativeRequest* response, byte responseType, byte* serviceIds, UInt32 serviceCount, byte* data, UInt32 length, ErrorKind nrc)
        {
            response->Kind = NativeRequest.ResponseKind.Service;
            response->Status = responseType;
            response->Code = nrc;
            response->Count = serviceCount;
            response->Items = Copy(serviceIds, serviceCount);
            response->Length = length;
            response->Data = Copy(data, length);
            return response;
        }

        public static bool InitTraceLog(sbyte* path)
        {
            lock (traceLock)
            {
                traceLog?.Dispose();
                traceLog = new StreamWriter(new String(path).Replace('\\', Path.DirectorySeparatorChar), true);
                traceLog.AutoFlush = true;
                return true;
            }
        }

        public static void WriteTraceLog(sbyte* text)
        {
            lock (traceLock)
            {
                traceLog?.WriteLine(new String(text));
            }
        }

        public static void CloseTraceLog()
        {
            lock (traceLock)
            {
                traceLog?.Dispose();
                traceLog = null;
            }
        }
    }
}
