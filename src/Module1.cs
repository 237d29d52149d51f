/*
 * Keeps per-simulator state for a connection layer: a sparse byte memory in 256-byte blocks behind
 * DataManager, event triggers that match incoming request data, and tasks that a shared timer
 * queue runs after a delay. ConnectionManager is a process-wide singleton that maps simulator ids
 * to slots holding a session handle, a DataManager and a ResponseManager. A ResponseManager pairs
 * events with tasks; when HandleRequestData finds a matching trigger, or Start finds a start-up
 * entry, the task goes into a static list sorted by due time. One background thread is shared by
 * all started managers and counted by refCount; it takes due tasks off that list and calls
 * Task.ExecuteState, which runs the task and queues it again until its repeat count is spent.
 * Events, tasks and managers save and load themselves as line-based text, read back in the order
 * it was written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ModuleSupport;
using System.IO;
using System.Globalization;
using DataLinkSelectionControl;
using RequestCode;
using NCalc;
using ByteOrder = NemesisCore.ConnectionManager.ConnByteOrder;

namespace NemesisCore
{
    // Memory Layer
	public class MemoryManager
	{
		/// <summary>
		/// Memory is kept in blocks of 0x100 bytes, and the mask clears the low eight address bits.
		/// For example, address 0x1234 falls in the block keyed 0x1200, at offset 0x34.
		/// </summary>
		const int MEMORY_BLOCK_SIZE = 0x100;
		const uint MEMORY_BLOCK_MASK = 0xFFFFFF00;

		/// <summary>
		/// Copies length bytes starting at address one byte at a time, so a read may cross blocks:
		/// 4 bytes at 0x10FE take offsets 0xFE and 0xFF of block 0x1000, then offsets 0 and 1 of
		/// block 0x1100. Bytes never written read as zero, and reading creates any missing block. A
		/// length of zero gives an empty array.
		/// </summary>
		internal byte[] ReadBytes(uint address, int length)
		{
            var bytes = new byte[length];
            for (int count = 0; count < length; ++count)
            {
				var block = _getBlockForAddress(address + (uint)count);
				// The offset is address & 0xFF, because subtraction binds tighter than & in C#.
				bytes[count] = block[(address + (uint)count) & MEMORY_BLOCK_SIZE-1];
			}

            return bytes;
		}

		/// <summary>
		/// Writes each byte through the same block lookup as ReadBytes, creating blocks as needed.
		/// A null array throws instead of writing nothing.
		/// </summary>
		internal void WriteBytes(uint address, byte[] bytes)
		{
            if (bytes != null)
            {
                for (int count = 0; count < bytes.Length; ++count)
                {
                    var blockAddress = address + (uint)count;
                    var block = _getBlockForAddress(blockAddress);
                    block[blockAddress & MEMORY_BLOCK_SIZE-1] = bytes[count];
                }
            }
            else
            {
                throw new NemesisException("Bad pointer", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "MemoryManager.cpp", 55);
            }
		}

        /// <summary>
        /// Blocks are keyed by their start address, which is a multiple of 0x100; entries are only
        /// ever added.
        /// </summary>
        Dictionary<UInt32, byte[]> memBlocks;
        internal MemoryManager()
        {
            memBlocks = new Dictionary<UInt32, byte[]>();
        }

        /// <summary>
        /// Returns the block holding address, adding a zero-filled one the first time any address
        /// in it is touched.
        /// </summary>
        byte[] _getBlockForAddress(uint address)
        {
            var addrBlock = address & MEMORY_BLOCK_MASK;
            if (!memBlocks.ContainsKey(addrBlock))
                memBlocks[addrBlock] = new byte[MEMORY_BLOCK_SIZE];
            return memBlocks[addrBlock];
		}
    }

    public partial class DataManager
    {
        /// <summary>
        /// Keeps the session pointer and byte order given by the caller, and starts with an empty
        /// parameter map and empty memory.
        /// </summary>
        public unsafe DataManager(SessionMgr* pclConn, ByteOrder byteOrder)
        {
            byteOrder_ = byteOrder;
            pclConn_ = pclConn;
            paramMap = new Dictionary<UInt32, ParameterDescriptor>();
            memoryMgr = new MemoryManager();
        }
        public enum DisplayDataType 
	    { Boolean, String, Integer, UnsignedInt, Float, Double, Enumeration, DateTime, Block };

        /// <summary>
        /// One entry of paramMap, looked up by parameter id.
        /// </summary>
        class ParameterDescriptor
        {
            public String Name;
            public DisplayDataType DataType;
            public UInt32 Address;
            public String Description;
            public Byte[] Value;
        };
        Dictionary<UInt32, ParameterDescriptor> paramMap;
        
        MemoryManager memoryMgr;

        ByteOrder byteOrder_;
        /// <summary>
        /// Native session pointer passed in by the caller; this class only stores it.
        /// </summary>
        unsafe SessionMgr* pclConn_;

        /// <summary>
        /// Looks the id up through GetParameterField. A found descriptor gives its name and a null
        /// one gives null. Any NemesisException from the lookup is replaced by an invalid-parameter
        /// exception.
        /// </summary>
        public String GetParameterName(UInt32 paramId)
        {
            String strName = null;
            try
            {
                ParameterDescriptor descriptor = GetParameterField(paramId);
                if (null != descriptor)
                    strName = descriptor.Name;
            }
            catch(NemesisException)
            {
                throw new NemesisException("Invalid parameter id", NemesisExceptionCode_t.NEMESIS_ERR_INVALID_PARAM, NemesisErrorType_t.NEMESIS_ERR_INVALID_DATA, "DataManager.cpp", 95);
            }
            return strName;
        }

        /// <summary>
        /// Delegates to the three-argument overload with an empty message string; the result is
        /// marshalled to native callers as a one-byte boolean.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean SetParameterValue(UInt32 paramId, String value)
        {
            string returnMessage = "";
            return SetParameterValue(paramId, value, returnMessage);
        }

        /// <summary>
        /// Writes raw bytes straight into the sparse memory at address; a null array throws from
        /// MemoryManager.WriteBytes.
        /// </summary>
        public void SetAddressValue(UInt32 address, Byte[] value)
        {
            memoryMgr.WriteBytes(address, value);
        }

        /// <summary>
        /// Reads length raw bytes from the sparse memory; addresses never written come back as
        /// zeros.
        /// </summary>
        public byte[] GetValueAtAddress(uint address, int length)
        {
            return memoryMgr.ReadBytes(address, length);
        }
    };

    /// <summary>
    /// Base of request triggers: the source filter is held here, while data matching and the extra
    /// config text come from the subclass.
    /// </summary>
    public abstract class Event : IConfiguration
    {
        DataManager dataMgr_;

        /// <summary>
        /// Source value that matches requests from any id; it is also the source of a newly built
        /// event.
        /// </summary>
        protected static UInt32 DONT_CARE = 0xFFFFFFFF;

        UInt32 srcAddr;

        public abstract string DisplayName { get; }
        protected abstract void _saveEventConfig(System.IO.TextWriter textWriter);
        protected abstract void _loadEventConfig(System.IO.TextReader textReader);
        [return: MarshalAs(UnmanagedType.U1)]
        protected abstract unsafe Boolean _isDataMatched(EventData2* reqData);

        /// <summary>
        /// Writes the source address on its own line, then the subclass lines. LoadConfiguration
        /// reads them back in the same order, so the two must change together.
        /// </summary>
        public virtual void SaveConfiguration(System.IO.TextWriter textWriter)
        {
            textWriter.WriteLine(srcAddr);
            _saveEventConfig(textWriter);
        }

        public virtual void LoadConfiguration(System.IO.TextReader textReader)
        {
            // A missing or non-numeric line throws from UInt32.Parse before any subclass data is
            // read.
            srcAddr = UInt32.Parse(textReader.ReadLine());
            _loadEventConfig(textReader);
        }     

        /// <summary>
        /// A request matches only if its source passes and the subclass accepts its data; the data
        /// check is skipped when the source differs. With srcAddr 0x10, a request whose Id is 0x11
        /// fails at once, while DONT_CARE lets any Id through.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe Boolean isMatched(EventData2* reqData) 
        {
            bool isSrcMatch = false;

            var reqSrc = srcAddr;
            if (reqSrc == DONT_CARE || reqSrc == reqData->Id)
            {
                isSrcMatch = _isDataMatched(reqData);
            }
            
            return isSrcMatch;
        }
	
	    /// <summary>
	    /// The setter is internal, so ResponseManager.LoadConfiguration can attach the simulator's
	    /// DataManager after an event is loaded.
	    /// </summary>
	    public DataManager DataMgr 
	    {
	        get { return dataMgr_; }
		    internal set { dataMgr_ = value; }
	    }

	    public UInt32 SrcAddr
	    {
	        get
	        {
	            return srcAddr;
	        }
	        set
	        {
	            srcAddr = value;
	        }
	    }

	    protected Event(DataManager dm)
	    {
	        dataMgr_ = dm;
	        srcAddr = Event.DONT_CARE;
	    }

        /// <summary>
        /// True for a request of the given type whose parameter ids (count at 8, ids at 12) are
        /// all listed.
        /// </summary>
        protected static unsafe Boolean _areIdsListed(EventData2* reqData, Int32 requestType, Predicate<UInt32> isListed, string fileName, uint lineNumber)
        {
            if (null == reqData)
                throw new NemesisException("INVALID Request Data", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, fileName, lineNumber);

            byte* data = (byte*)reqData;
            // The type at offset 4 is compared first, so a request of another type fails before
            // any ids are read.
            if (requestType != *(Int32*)(data + 4))
                return false;
            UInt32* ids = *(UInt32**)(data + 12);
            // The count is read anew on each pass. With a count of zero, any request of the given
            // type matches.
            for (UInt32 i = 0; i < *(UInt32*)(data + 8); i++)
            {
                if (!isListed(ids[i]))
                    return false;
            }
            return true;
        }
    }

    public partial class BroadcastEvent : Event
    {
        /// <summary>
        /// Parameter ids the event listens for. Only the keys are used for matching and saving, and
        /// entries loaded from text have null values.
        /// </summary>
        Dictionary<UInt32, Object> paramValueRegister;

        /// <summary>
        /// A null list becomes an empty one, so an event built that way matches only read-by-id
        /// requests that carry no ids.
        /// </summary>
        public BroadcastEvent(DataManager data, Dictionary<UInt32, Object> parameterList) : base(data)
        {
            paramValueRegister = parameterList;
            if (null == paramValueRegister)                                                               // Avoid null if no parameter needed during service notification
                paramValueRegister = new Dictionary<UInt32, Object>();
        }

        /// <summary>
        /// Lists the keys as eight-digit hex joined by commas. Keys 1 and 0x20 build "0x00000001,
        /// 0x00000020, "; cutting at the last comma leaves "0x00000001, 0x00000020", so the result
        /// is "BroadcastEvent: 0x00000001, 0x00000020". With no keys there is no comma to cut, and
        /// the text ends after the colon and space.
        /// </summary>
        public override string DisplayName 
        { 
            get 
            {
                String dispStr = "";
                foreach(UInt32 paramId in paramValueRegister.Keys)
                {
                    String param = String.Format(CultureInfo.InvariantCulture, "0x{0:X8}, ", paramId);
                    dispStr += param;
                }

                int lastSeparator = dispStr.LastIndexOf(",", StringComparison.Ordinal);
                if (lastSeparator >= 0)
                    dispStr = dispStr.Substring(0, lastSeparator);
                return String.Format(CultureInfo.InvariantCulture, "BroadcastEvent: {0}", dispStr);
            }
        }

	    public Dictionary<UInt32, Object> ParameterList 
	    {
	        get
	        {
	            return paramValueRegister;
	        }
	        set
	        {
	            paramValueRegister = value;
	        }
	    }

        /// <summary>
        /// Writes the key count, then one id per line, in the order the dictionary enumerates them.
        /// </summary>
        protected override void _saveEventConfig(System.IO.TextWriter textWriter)
        {
            if (null != textWriter)
            {
                textWriter.WriteLine(paramValueRegister.Count);
                foreach (UInt32 paramId in paramValueRegister.Keys)
                {
                    textWriter.WriteLine(paramId);
                }
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "BroadcastEvent.cpp", 94);
            }
        }

        /// <summary>
        /// Replaces the register with the ids read back, each with a null value. An id repeated in
        /// the text is stored once but still uses up a line of the count.
        /// </summary>
        protected override void _loadEventConfig(System.IO.TextReader textReader)
        {
            if (null != textReader)
            {
                paramValueRegister = new Dictionary<UInt32, Object>();
                int count = Int32.Parse(textReader.ReadLine(), CultureInfo.InvariantCulture);
                while (count-- > 0)
                {
                    paramValueRegister[UInt32.Parse(textReader.ReadLine(), CultureInfo.InvariantCulture)] = null;
                }
            }
            else
            {
                throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "BroadcastEvent.cpp", 115);
            }
        }

        /// <summary>
        /// Matches a read by id whose parameters are all in the register.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected override unsafe Boolean _isDataMatched(EventData2* reqData)
        {
            // ReadById is the first enum value, so the request type at offset 4 must be 0.
            return _areIdsListed(reqData, (Int32)CallbackData.RequestTypes.ReadById, paramValueRegister.ContainsKey, "BroadcastEvent.cpp", 60);
        }
    };

    /// <summary>
    /// Base of scheduled work. It holds a delay, repeat counts and a state that the serving thread
    /// steps through in ExecuteState; the action itself lives in RunImpl.
    /// </summary>
    public abstract class Task : IConfiguration
    {
	    /// <summary>
	    /// Milliseconds to wait each time the task is queued; Enqueue turns it into DueTicks.
	    /// </summary>
	    UInt32 delay;
	    long dueTicks;
	    int simulatorId;
	    TaskState state;
	    /// <summary>
	    /// repeatCount counts down the runs still to make after the current one. repeatCountLoader
	    /// keeps the configured value that repeatCount is reset to.
	    /// </summary>
	    int repeatCount, repeatCountLoader;
	    /// <summary>
	    /// Tick mark of the last Module1.CMMgrSndSvrcMntState call made from ExecuteState.
	    /// </summary>
	    UInt32 timerTick;
	
	    public enum CommandResponseType
        {
            // COMMAND_RESPONSE_TYPE
			CMD_RESP_ACK,
			CMD_RESP_ACK_INT,
			CMD_RESP_NACK,
        };

        public enum CommandErrorCode
        {
            // COMMAND_ERROR_CODE
			CMD_NO_ERROR,
			CMD_ERR_INVALID_REQ_FORMAT,
			CMD_ERR_INVALID_PARAMETER,
			CMD_ERR_PENDING_RESPONSE
        };

	    public enum TaskState { Idle, Scheduled, Running, StopRequested};

        public abstract string DisplayName { get; }
        protected abstract void RunImpl();
        protected abstract void _saveTaskConfig(System.IO.TextWriter textWriter);
        protected abstract void _loadTaskConfig(System.IO.TextReader textReader);

		public UInt32 Delay
		{
		  get { return delay; }
		  set { delay = value; }
		}

    	/// <summary>
    	/// Reads and writes of state go through the monitor on the task, the same lock ExecuteState
    	/// takes when it moves the state.
    	/// </summary>
    	public TaskState State
		{
		  get 
		  { 
			Monitor.Enter(this);
            TaskState tmpState = state;
            Monitor.Exit(this);
			return tmpState;
		  }
		  set 
		  { 
		    Monitor.Enter(this);
            state = value;
            Monitor.Exit(this);
		  }
		}
	
		/// <summary>
		/// Writes the delay, then the configured repeat count rather than the one counting down,
		/// then the subclass lines. LoadConfiguration reads them in that order.
		/// </summary>
		public virtual void SaveConfiguration(System.IO.TextWriter textWriter)
        {
            if (null != textWriter)
            {
                textWriter.WriteLine(Delay);
                textWriter.WriteLine(repeatCountLoader);
                _saveTaskConfig(textWriter);
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "Task.cpp", 112);
            }
        }

        public virtual void LoadConfiguration(System.IO.TextReader textReader)
        {
            if (null != textReader)
            {
                // Both counters take the loaded repeat value, so a load also restarts the
                // countdown.
                Delay = UInt32.Parse(textReader.ReadLine());
                int repeat = Int32.Parse(textReader.ReadLine());
                repeatCountLoader = repeat;
                repeatCount = repeat;
                _loadTaskConfig(textReader);
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "Task.cpp", 131);
            }
        }

		/// <summary>
		/// Passes the id and value to _updateTaskConfig, which does nothing unless a subclass
		/// overrides it.
		/// </summary>
		public virtual void UpdateConfiguration(uint Id, string value)
		{
			 _updateTaskConfig(Id, value);
		}
		
		public virtual int SimId
		{
		  get { return simulatorId; }
		  set { simulatorId = value; }
		}
		
		public int RepeatCount
		{
		  get { return repeatCount; }
		  set { repeatCount = value;}
		}
		
		/// <summary>
		/// A new task starts Idle, with both repeat counters set to the given count.
		/// </summary>
		protected Task(UInt32 delay, UInt32 repeatCount, int simId)
        {
            Delay = delay;
            simulatorId = simId;
            state = TaskState.Idle;
            this.repeatCount = (int)repeatCount;
            repeatCountLoader = (int)repeatCount;
            timerTick = 0;
        }

        protected void resetRepeatCount()
        {
            repeatCount = repeatCountLoader;
        }

        protected virtual void _updateTaskConfig(uint Id, string value)
		{

		}

		internal long DueTicks
		{
		  get { return dueTicks; }
		  set { dueTicks = value; }
		}

        /// <summary>
        /// Advances the task one step each time the serving thread takes it off the queue. Take a
        /// task with repeat count 2: Scheduled runs RunImpl and requeues with 1, then runs and
        /// requeues with 0. The third run finds 0, moves to Running and then back to Idle with the
        /// count reset to 2, so RunImpl runs three times in all.
        /// </summary>
        internal void ExecuteState()
        {
            // When more than 30000 has passed on Module1.GetTickCount since the last mark,
            // Module1.CMMgrSndSvrcMntState is called and a new mark is taken.
            if (Module1.GetTickCount() - timerTick > 30000)
            {
                Module1.CMMgrSndSvrcMntState();
                timerTick = Module1.GetTickCount();
            }
		
			Monitor.Enter(this);
			// The state is copied under the lock, and the switch works on that copy.
			TaskState _state = state;
			Monitor.Exit(this);
        
            switch(_state)
            {
                // An Idle task taken from the queue is queued again after its delay and marked
                // Scheduled, so it runs on a later turn.
                case TaskState.Idle:
				{
					   int id = SimId;
					   var responseMgr = ConnectionManager.Instance.GetResponseManager(id);
					   ResponseManager.Enqueue(this);
                       Monitor.Enter(this);
					   state = TaskState.Scheduled;
					   Monitor.Exit(this);
				   break;
				   }
				
                case TaskState.Scheduled:
                {
				   RunImpl();
				
				   int repeat = repeatCount;
				   if(repeat > 0)
				   {
					   repeatCount = repeat - 1;
					   int id = SimId;
					   var responseMgr = ConnectionManager.Instance.GetResponseManager(id);
					   ResponseManager.Enqueue(this);
                       Monitor.Enter(this);
					   state = TaskState.Scheduled;
					   Monitor.Exit(this);
				   }
				   else
				   {
                       Monitor.Enter(this);
					   // After the last run the task is left in Running, and the pass that makes it
					   // Idle again follows at once.
					   state = TaskState.Running;
					   Monitor.Exit(this);
					   ExecuteState();
				   }
				   break;
				   }
				   
                case TaskState.Running:
                {
                       Monitor.Enter(this);
					   state = TaskState.Idle;
					   Monitor.Exit(this);
					   repeatCount = repeatCountLoader;
				   break;
				   }

                // A stop request seen here removes any queued copy through CancelTask, then leaves
                // the task Idle with its repeat count reset, without calling RunImpl.
                case TaskState.StopRequested:
                   {
                   int id = SimId;
					   var responseMgr = ConnectionManager.Instance.GetResponseManager(id);
					   ResponseManager.CancelTask(this);
                       Monitor.Enter(this);
					   state = TaskState.Idle;
					   Monitor.Exit(this);
					   repeatCount = repeatCountLoader;
				   break;
                   }

                default:
				   throw new NemesisException("Invalid task state", NemesisExceptionCode_t.NEMESIS_ERR_INVALID_TASK_STATE, NemesisErrorType_t.NEMESIS_ERR_GENERAL, "Task.cpp", 90);
            }
        }
    }

    /// <summary>
    /// Read-only record of one request: when it came, its type, the ids it names and its data text.
    /// </summary>
    public class CallbackData
    {
        /// <summary>
        /// Values run from 0, so ReadById is 0 and Service is 5.
        /// </summary>
        public enum RequestTypes { ReadById, ReadByAddr, WriteById, WriteByAddr, ReadAddrById, Service};

        DateTime timeStamp;
        RequestTypes type;
        List<UInt32> requestIds;
        String requestData;

        public CallbackData(DateTime timestamp, RequestTypes rqstType, List<UInt32> idList, String data) 
        {
            timeStamp = timestamp;
            type = rqstType;
            requestIds = idList;
            requestData = data;
        }

        public DateTime Timestamp
        {
           get { return timeStamp; }
        }
        
        public RequestTypes Type
        {
           get { return type; }
        }
        
        public List<UInt32> IdList
        {
           get { return requestIds; }
        }
     
        public String Data
        {
           get { return requestData; }
        }
        
    };

    /// <summary>
    /// Holds one simulator's event-to-task table. The queue of due tasks and the thread serving it
    /// are static and shared by all managers.
    /// </summary>
    public class ResponseManager : IConfiguration
    {
        /// <summary>
        /// Key of eventList. It keeps reference equality, so each entry built by AddStartUpEvent,
        /// AddEventTask or LoadConfiguration is a distinct key even when ids repeat.
        /// </summary>
        public class EventData
        {
            public int eventId;
            public bool isRunDuringStart;
            public Event eventTrigger;
        };

        public Dictionary<EventData, Task> EventList
        {
            get
            {
                return eventList;
            }
            set
            {
                eventList = value;
            }
        }
        Dictionary<EventData, Task> eventList;

        static Thread serveBufferThrd;
        static LinkedList<Task> taskList;
        static AutoResetEvent newTaskAutoResetEvt;
        /// <summary>
        /// Count of managers started and not yet stopped. The serving thread runs while it is not
        /// zero, and refCountMutex guards changes to it.
        /// </summary>
        static int refCount = 0;
        static Mutex refCountMutex = new Mutex();
        static int instanceFlag = 1;
        int simulatorId;
        /// <summary>
        /// Next id handed out by GetNextEventId. It is saved and loaded with the table, so ids keep
        /// counting after a reload.
        /// </summary>
        int eventId;

        public ResponseManager(int simId)
        {
            simulatorId = simId;
            eventId = 0;
            eventList = new Dictionary<EventData, Task>();
        }

        /// <summary>
        /// Each entry is written as its id, its start-up flag, whether it has a trigger, the
        /// trigger if any, and then the task. The bools are written as True or False.
        /// </summary>
        public virtual void SaveConfiguration(System.IO.TextWriter textWriter)
        {
            if (null != textWriter)
            {
                // Written in the layout that LoadConfiguration reads.
                Monitor.Enter(eventList);
                textWriter.WriteLine(eventId);
                textWriter.WriteLine(eventList.Count);
                foreach (KeyValuePair<EventData, Task> kvp in eventList)
                {
                    textWriter.WriteLine(kvp.Key.eventId);
                    textWriter.WriteLine(kvp.Key.isRunDuringStart);
                    textWriter.WriteLine(null != kvp.Key.eventTrigger);
                    if (null != kvp.Key.eventTrigger)
                    {
                        EventStreamBuilder.SaveEventToStream(kvp.Key.eventTrigger, textWriter);
                    }
                    TaskStreamBuilder.SaveTaskToStream(kvp.Value, textWriter);
                }
                Monitor.Exit(eventList);
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ResponseManager.cpp", 160);
            }
        }

        public virtual void LoadConfiguration(System.IO.TextReader textReader)
        {
            if (null != textReader)
            {
                // The monitor on eventList is released even when parsing throws.
                Monitor.Enter(eventList);
                try
                {
                    eventList.Clear();
                    eventId = Int32.Parse(textReader.ReadLine());
                    int count = Int32.Parse(textReader.ReadLine());
                    while (count-- > 0)
                    {
                        EventData ed = new EventData();
                        ed.eventId = Int32.Parse(textReader.ReadLine());
                        // Flags are compared lower-cased, so the True and False written by
                        // SaveConfiguration read back correctly.
                        ed.isRunDuringStart = textReader.ReadLine().ToLower() == "true";

                        if (textReader.ReadLine().ToLower() == "true")
                        {
                            ed.eventTrigger = EventStreamBuilder.LoadEventFromStream(textReader);
                            // Loaded triggers and tasks are tied to this manager's simulator. An
                            // id unknown to ConnectionManager throws from GetDataManager.
                            ed.eventTrigger.DataMgr = ConnectionManager.Instance.GetDataManager(simulatorId);
                        }
                        else
                        {
                            ed.eventTrigger = null;
                        }
                        Task task = TaskStreamBuilder.LoadTaskFromStream(textReader);
                        task.SimId = simulatorId;
                        eventList.Add(ed, task);
                    }
                }
                finally
                {
                    Monitor.Exit(eventList);
                }
            }
            else
            {
                throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ResponseManager.cpp", 204);
            }
        }
        
        /// <summary>
        /// After the shared queue exists, every start-up entry whose task is Idle is queued;
        /// event-driven entries wait for HandleRequestData.
        /// </summary>
        public void Start()
        {
            refCountMutex.WaitOne();
            // The first manager to start creates the shared queue, wake-up event and serving
            // thread; refCount is raised first, since the thread runs while it is not zero.
            refCount++;
            if (1 == refCount)
            {
                taskList = new LinkedList<Task>();
                newTaskAutoResetEvt = new AutoResetEvent(false);
                serveBufferThrd = new Thread(_serveBuffer);
                serveBufferThrd.Start();
            }
            refCountMutex.ReleaseMutex();

            Monitor.Enter(eventList);
            foreach (EventData eventdata in eventList.Keys)
            {
                if (eventdata.isRunDuringStart && (Task.TaskState.Idle == eventList[eventdata].State))
                {
                    Enqueue(eventList[eventdata]);
                }
            }
            Monitor.Exit(eventList);
        }

        /// <summary>
        /// Empties this manager's table. The last manager to stop also clears the queue, wakes the
        /// thread and waits for it to end.
        /// </summary>
        public void Stop()
        {
            Monitor.Enter(eventList);
            eventList.Clear();
            Monitor.Exit(eventList);

            refCountMutex.WaitOne();
            refCount--;
            if (0 == refCount)
            {
                Monitor.Enter(taskList);
                taskList.Clear();
                Monitor.Exit(taskList);

                // refCount is already zero here, so the woken thread leaves its loop instead of
                // waiting again, and Join returns once the thread has ended.
                newTaskAutoResetEvt.Set();
                serveBufferThrd.Join();
                taskList = null;
                serveBufferThrd = null;
                newTaskAutoResetEvt = null;
            }
            else if (0 > refCount)
                refCount = 0;

            refCountMutex.ReleaseMutex();
        }

        /// <summary>
        /// Adds a task with no trigger, which Start queues; returns the entry's new id, counting
        /// from 0.
        /// </summary>
        public int AddStartUpEvent(Task task)
        {
            if (null != task)
            {
                EventData eventData = new EventData();
                eventData.eventId = GetNextEventId();
                eventData.isRunDuringStart = true;
                eventData.eventTrigger = null;
                Monitor.Enter(eventList);
                eventList[eventData] = task;
                Monitor.Exit(eventList);
                return eventData.eventId;
            }
            else
                throw new NemesisException("Bad pointer", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ResponseManager.cpp", 265);
        }

        /// <summary>
        /// Adds a task that is queued whenever HandleRequestData finds eventTrigger matching; both
        /// arguments must be non-null.
        /// </summary>
        public int AddEventTask(Event eventTrigger, Task task)
        {
            if (null != eventTrigger && null != task)
            {
                EventData eventData = new EventData();
                eventData.eventId = GetNextEventId();
                eventData.isRunDuringStart = false;
                eventData.eventTrigger = eventTrigger;
                Monitor.Enter(eventList);
                eventList[eventData] = task;
                Monitor.Exit(eventList);
                return eventData.eventId;
            }
            else
                throw new NemesisException("Bad pointer", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ResponseManager.cpp", 291);

        }

        /// <summary>
        /// The loop stops after the first removal, because changing the dictionary while
        /// enumerating its keys would make the next step throw. An unknown id does nothing.
        /// </summary>
        public void RemoveEvent(int eventId)
        {
            Monitor.Enter(eventList);
            foreach(EventData eventData in eventList.Keys)
            {
                if (eventData.eventId == eventId)
                {
                    CancelTask(eventList[eventData]);
                    eventList.Remove(eventData);
                    break;
                }
            }
            Monitor.Exit(eventList);
        }

        /// <summary>
        /// Tests every trigger against the request. Any match counts toward the result, but only
        /// Idle tasks are queued, so a task already waiting is not queued twice. Start-up entries
        /// have no trigger and are skipped.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe Boolean HandleRequestData(EventData2* reqData)
        {
            if (null != reqData)
            {
                bool anyMatch = false;
                Monitor.Enter(eventList);
                foreach (EventData eventdata in eventList.Keys)
                {
                    var eventTrigger = eventdata.eventTrigger;
                    if(null != eventTrigger && eventTrigger.isMatched(reqData))
                    {
                        anyMatch = true;
                        if (Task.TaskState.Idle == eventList[eventdata].State) {
							Enqueue(eventList[eventdata]);
						}
                    }
                }
                Monitor.Exit(eventList);

                return anyMatch;
            }
            else
            {
                throw new NemesisException("INVALID Request Data", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ResponseManager.cpp", 346);		
            }
        }

        /// <summary>
        /// Queues the task of eventId only when it is Idle with a repeat count of zero or more; a
        /// busy task is left alone but still counts as found. An unknown id throws after the lock
        /// is released.
        /// </summary>
        public void StartTask(int eventId)
        {
            bool found = false;
            Monitor.Enter(eventList);
            foreach (EventData eventdata in eventList.Keys)
            {
                if (eventdata.eventId == eventId)
                {
                    if ((Task.TaskState.Idle == eventList[eventdata].State) && (eventList[eventdata].RepeatCount >= 0) ) {
                        Enqueue(eventList[eventdata]);                         
                    }
                    found = true;
                    break;
                }
            }
            Monitor.Exit(eventList);
            if (!found)
                throw new NemesisException("No task for the specified event", NemesisExceptionCode_t.NEMESIS_ERR_NO_TASK_FOR_SPECIFIED_EVENT, NemesisErrorType_t.NEMESIS_ERR_RESPONSE, "ResponseManager.cpp", 385);
        }

        /// <summary>
        /// An eventId of -1 cancels the tasks of every entry; the entries stay in the table.
        /// </summary>
        public void StopTask(int eventId)
        {
            Monitor.Enter(eventList);
            foreach (EventData eventdata in eventList.Keys)
            {
                if ((eventId == -1) || (eventdata.eventId == eventId))
                {
                        CancelTask(eventList[eventdata]);
                }
            }
            Monitor.Exit(eventList);
        }
		
		/// <summary>
		/// Puts task into the static queue, sorted by DueTicks; a delay of 500 gives a due time 500
		/// * 10000 ticks from now. The scan stops at the first task due strictly later, so tasks
		/// with equal due times keep the order they were queued in. Before any manager starts,
		/// taskList is null and Monitor.Enter throws.
		/// </summary>
		internal static void Enqueue(Task task)
        {
            if (null != task)
            {
                 Monitor.Enter(taskList);
                 task.State = Task.TaskState.Scheduled;
                 task.DueTicks = DateTime.Now.Ticks + task.Delay * TimeSpan.TicksPerMillisecond;
                 LinkedListNode<Task> node = taskList.First;
				 if(node != null)
				 {
					do
					{
						if (node.Value.DueTicks > task.DueTicks)
							break;
						node = node.Next;
					}while(node != null);
					
					if(node == null)
						taskList.AddLast(task);
					else
						taskList.AddBefore(node, task);
				 }
				 else
						taskList.AddLast(task);

                 // The serving thread is woken whenever the new task is the earliest, so it waits
                 // for that task's due time rather than the one it was waiting for.
                 if (taskList.First.Value == task)
                     newTaskAutoResetEvt.Set();
                 Monitor.Exit(taskList);
            }
            else
            {
                throw new NemesisException("Bad pointer", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ResponseManager.cpp", 448);
            }
        }

        internal static void CancelTask(Task task)
        {
            if (null != task)
            {
                // While no manager has started there is no queue, and nothing in it to cancel.
                if (null == taskList)
                    return;
                Monitor.Enter(taskList);
                // A task marked Running is not in the queue, so it is flagged to stop on its next
                // step instead of being removed; one taken out of the queue is Idle again.
                if (task.State == Task.TaskState.Running)
                    task.State = Task.TaskState.StopRequested;
                else if (taskList.Remove(task))
                    task.State = Task.TaskState.Idle;
                Monitor.Exit(taskList);
            }
            else
            {
                throw new NemesisException("INVALID Request Data", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, NemesisErrorType_t.NEMESIS_ERR_PTR, "ResponseManager.cpp", 473);
            }
        }

        /// <summary>
        /// Returns the current counter and then raises it, giving 0, 1, 2 and so on.
        /// </summary>
        private int GetNextEventId()
        {
            int newEventId = eventId;
            ++eventId;
            return newEventId;
        }

        /// <summary>
        /// Body of the shared serving thread. It sleeps until the first task is due or until
        /// Enqueue or Stop signals. It then takes that one task off the queue and calls
        /// ExecuteState outside the lock, so tasks can be queued or cancelled while one executes.
        /// </summary>
        static void _serveBuffer()
        {
            while (0 != refCount)
            {
                Monitor.Enter(taskList);
                if (taskList.Count == 0)
                {
                    Monitor.Exit(taskList);
                    newTaskAutoResetEvt.WaitOne();
                }
                else
                {
                    long waitTime = taskList.First.Value.DueTicks - DateTime.Now.Ticks;
                    // Ticks are cut to whole milliseconds: 25000 ticks left gives 2, and anything
                    // under 10000 ticks gives 0, which runs the task now.
                    int waitMiliSec = (int)(waitTime / TimeSpan.TicksPerMillisecond);
                    if (waitMiliSec > 0)
                    {
                        Monitor.Exit(taskList);
                        newTaskAutoResetEvt.WaitOne(waitMiliSec);
                    }
                    else
                    {
                        var task = taskList.First.Value;
                        taskList.RemoveFirst();
                        Monitor.Exit(taskList);
                        try
                        {
                            task.ExecuteState();
                        }
                        catch (NemesisException e)
                        {
                            Trace.WriteLine("ResponseManager::_serveBuffer() qData->cbFunc->NotifyRequest throws exception :" + e.Message);
                            NemesisCore.NemesisPCLTraceMessage.UpdateLog("Nemesis Exception", "ResponseManager::_serveBuffer() qData->cbFunc->NotifyRequest throws exception :" + e.Message);
                        }
                    }
                }
            }
        }
    };
    
    public partial class ConnectionManager
    {
        /// <summary>
        /// CONN_BO_MSB is 1, and CONN_BO_LSB follows as 2.
        /// </summary>
        public enum ConnByteOrder
		{		
			CONN_BO_MSB = 1,		    /* Big Endian */
			CONN_BO_LSB			        /* Little Endian */
		};
		
		/// <summary>
		/// The explicit values leave gaps: CLIP is 1, J1939CPP is 2, J1939Public is 6 and UDS is 7.
		/// </summary>
		public enum ConnInstructionProtocol
		{		
			CONN_INST_CLIP = 1,
			CONN_INST_J1939CPP,
			CONN_INST_J1939Public = 6,
			CONN_INST_UDS
		};
		
        static ConnectionManager instance;

        /// <summary>
        /// Per-simulator slot in simulatorInfoMap, keyed by simulator id.
        /// </summary>
        class ConnectionSlot
        {
            public unsafe SessionMgr* connectionHandle;
            public unsafe NativeLayout* instanceHandle;
            public DataManager dataManager;
            public ResponseManager responseManager;
			public ConnInstructionProtocol protocol;
        };
        Dictionary<int, ConnectionSlot> simulatorInfoMap;

        /// <summary>
        /// Only the first call sets up the native session and CLIP layers and creates the instance;
        /// later calls do nothing until Uninitialize.
        /// </summary>
        public static void Initialize()
        {
            if (null == instance)
            {
                Module1.SessionMgrInitialize(LogType.FILE_LOG);
                Module1.ClipMgrInit();
                instance = new ConnectionManager();
            }
        }

        /// <summary>
        /// Stops and deletes every simulator, then drops the instance and shuts the native layers
        /// down. It does nothing when not initialized.
        /// </summary>
        public static void Uninitialize()
        {
            if (null != instance)
            {
                // The ids are copied first, so the map is not enumerated while each simulator is
                // stopped and its info deleted.
                List<int> simIdList = new List<int>();
                foreach(KeyValuePair<int, ConnectionSlot> kvp in instance.simulatorInfoMap)
                {
                    simIdList.Add(kvp.Key);
                }

                foreach (int id in simIdList)
                {
                    instance.StopSimulator(id);
                    instance.DeleteSimInfo(id);
                }
                instance.simulatorInfoMap.Clear();
                instance = null;
                Module1.SessionMgrDeInitialize();
                Module1.FlNotifyEngineShutDown();
            }
        }

        public static ConnectionManager Instance
        {
            get
            {
                return instance;
            }
        }


        public DataManager GetDataManager(int simId)
        {
            DataManager dataMgr;
            Monitor.Enter(simulatorInfoMap);
            // An unknown simulator id throws KeyNotFoundException; the monitor on the map is
            // released all the same.
            try { dataMgr = simulatorInfoMap[simId].dataManager; }
            finally { Monitor.Exit(simulatorInfoMap); }

            return dataMgr;
        }

        /// <summary>
        /// Uses the same lookup and lock handling as GetDataManager.
        /// </summary>
        public ResponseManager GetResponseManager(int simId)
        {
            ResponseManager responsMgr;
            Monitor.Enter(simulatorInfoMap);
            try { responsMgr = simulatorInfoMap[simId].responseManager; }
            finally { Monitor.Exit(simulatorInfoMap); }

            return responsMgr;
        }

        /// <summary>
        /// Acts only on a slot with a live connection. All its tasks are cancelled before the
        /// session stops, then the handle and DataManager are cleared, so a second call does
        /// nothing. The slot and its ResponseManager stay in the map.
        /// </summary>
        public unsafe void StopSimulator(int simId)
        {
            Monitor.Enter(simulatorInfoMap);
            if (simulatorInfoMap.ContainsKey(simId) && null != simulatorInfoMap[simId].connectionHandle)
            {
                simulatorInfoMap[simId].responseManager.StopTask(-1);
                Module1.SessionStop(simulatorInfoMap[simId].connectionHandle);
                simulatorInfoMap[simId].connectionHandle = null;
                simulatorInfoMap[simId].dataManager = null;
            }
            Monitor.Exit(simulatorInfoMap);
        }

        public ConnInstructionProtocol GetDeviceProtocol(int simId)
        {
            ConnInstructionProtocol deviceProtocol;
            Monitor.Enter(simulatorInfoMap);
            try { deviceProtocol = simulatorInfoMap[simId].protocol; }
            finally { Monitor.Exit(simulatorInfoMap); }

            return deviceProtocol;
        }
        
        private ConnectionManager()
        {
            simulatorInfoMap = new Dictionary<int, ConnectionSlot>();
        }
        static int simIdCounter = 0;
    };
}
