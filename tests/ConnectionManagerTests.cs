/*
 * Checks the simulator lifecycle in ConnectionManager and the path a request takes through
 * ResponseManager. A request sent with Send goes through NotifyRequest. The fixture's callback
 * records it, it is matched against the registered events, and the linked task posts answers to
 * the session. Tests register events before calling responses.Start. The serving thread is static
 * and shared by every simulator, so Uninitialize ends it for all of them.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using ModuleSupport;
using NemesisCore;
using Xunit;

namespace NemesisCore.Tests
{
    public class ConnectionManagerTests : SimulatorTest
    {
        /// <summary>
        /// Reads ResponseManager's private static serveBufferThrd field by reflection, because it
        /// is not exposed otherwise; the thread is checked to be alive after Start and dead after
        /// Uninitialize.
        /// </summary>
        static Thread ServingThread()
        {
            return (Thread)typeof(ResponseManager).GetField("serveBufferThrd", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// Links a ReadParamAddr event for paramId to a task that answers with address 0x1000 +
        /// paramId, so parameter 7 answers 0x1007; a repeatCount of 2 gives three answers per
        /// request, as the repeat-count test shows.
        /// </summary>
        ReadParamAddrTask AddReadParamAddr(uint paramId, uint repeatCount = 0)
        {
            var task = new ReadParamAddrTask(0x1000 + paramId, Task.CommandErrorCode.CMD_NO_ERROR, (int)repeatCount, 0, simId);
            responses.AddEventTask(new ReadParamAddrEvent(data, paramId), task);
            return task;
        }

        [Fact]
        public void LifecycleStartsLooksUpStopsAndInitializesAgain()
        {
            ConnectionManager manager = ConnectionManager.Instance;
            // A second simulator with a null callback, so its requests are not recorded anywhere.
            int other = manager.StartSimulator(ConnectionManager.ConnInstructionProtocol.CONN_INST_J1939Public, ConnectionManager.ConnByteOrder.CONN_BO_LSB, null);
            Assert.NotEqual(simId, other);
            Assert.Equal(ConnectionManager.ConnInstructionProtocol.CONN_INST_J1939Public, manager.GetDeviceProtocol(other));
            Assert.NotSame(data, manager.GetDataManager(other));
            Assert.NotSame(responses, manager.GetResponseManager(other));

            manager.GetResponseManager(other).Start();
            Thread serving = ServingThread();
            Assert.True(serving.IsAlive);
            // An id that was never started throws KeyNotFoundException, unlike a stopped id, which
            // returns null.
            Assert.Throws<KeyNotFoundException>(() => manager.GetDataManager(other + 1));
            // The lookup must also complete within one second from a thread-pool thread while the
            // serving thread runs.
            Assert.True(System.Threading.Tasks.Task.Run(() => manager.GetDataManager(other)).Wait(1000));
            manager.StopSimulator(other);
            Assert.Null(manager.GetDataManager(other));

            // Ends the shared serving thread and clears the singleton; Instance is null until
            // Initialize runs again.
            ConnectionManager.Uninitialize();
            Assert.False(serving.IsAlive);
            Assert.Null(ConnectionManager.Instance);

            ConnectionManager.Initialize();
            // simId is reassigned so that Send, which targets simId when sim is 0, reaches the new
            // simulator; this simulator has no callback.
            simId = ConnectionManager.Instance.StartSimulator(ConnectionManager.ConnInstructionProtocol.CONN_INST_UDS, ConnectionManager.ConnByteOrder.CONN_BO_MSB, null);
            ResponseManager restarted = ConnectionManager.Instance.GetResponseManager(simId);
            var task = new ReadParamAddrTask(0x1234, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0, simId);
            restarted.AddEventTask(new ReadParamAddrEvent(ConnectionManager.Instance.GetDataManager(simId), 7), task);
            restarted.Start();
            Assert.True(Send(CallbackData.RequestTypes.ReadAddrById, address: 7));
            Assert.Equal(0x1234u, WaitForAnswers(1)[0].Address);
        }

        [Fact]
        public void RequestReachesCallbackAndIsAnsweredEachTime()
        {
            // WaitForAnswers counts total session answers, so the expected counts grow by one per
            // request: 1, then 2, then 3.
            var task = AddReadParamAddr(7);
            responses.Start();

            Assert.True(Send(CallbackData.RequestTypes.ReadAddrById, address: 7));
            Assert.Single(WaitForAnswers(1, task));
            Assert.True(Send(CallbackData.RequestTypes.ReadAddrById, address: 7));
            Assert.Equal(2, WaitForAnswers(2, task).Count);

            // A request for a task due now is answered while a later one waits in the queue.
            var later = AddReadParamAddr(8);
            // A 60 s delay keeps parameter 8's answer far past WaitForAnswers' 5 s limit, so the
            // third answer can only come from parameter 7.
            later.Delay = 60000;
            Send(CallbackData.RequestTypes.ReadAddrById, address: 8);
            Send(CallbackData.RequestTypes.ReadAddrById, address: 7);
            Assert.Equal(3, WaitForAnswers(3, task).Count);

            // All four requests are recorded, including the one whose answer is still waiting.
            Assert.Equal(4, callback.Requests.Count);
            Assert.Equal(CallbackData.RequestTypes.ReadAddrById, callback.Requests[0].Type);
            Assert.Equal(new uint[] { 7 }, callback.Requests[0].IdList);
        }

        [Fact]
        public void RepeatCountAnswersOncePlusEachRepeatForEveryRequest()
        {
            // Repeat count 2 gives 1 + 2 = 3 answers per request, so two requests give 6;
            // AnswersAfterAWhile then shows that no seventh answer follows.
            var task = AddReadParamAddr(7, 2);
            responses.Start();

            Send(CallbackData.RequestTypes.ReadAddrById, address: 7);
            WaitForAnswers(3, task);
            Send(CallbackData.RequestTypes.ReadAddrById, address: 7);
            WaitForAnswers(6, task);
            Assert.Equal(6, AnswersAfterAWhile().Count);
        }

        [Fact]
        public void EventWithSourceAddressIgnoresOtherTesters()
        {
            var task = new ReadParamAddrTask(0x1007, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0, simId);
            // SrcAddr limits the event to requests whose EventData2.Id, which Send fills from
            // source, equals Tester.
            responses.AddEventTask(new ReadParamAddrEvent(data, 7) { SrcAddr = Tester }, task);
            responses.Start();

            // Send returns NotifyRequest's result, which is false here because no event matched
            // the other tester.
            Assert.False(Send(CallbackData.RequestTypes.ReadAddrById, address: 7, source: Tester + 1));
            Assert.True(Send(CallbackData.RequestTypes.ReadAddrById, address: 7));
            Assert.Single(WaitForAnswers(1, task));
            Assert.Single(AnswersAfterAWhile());
        }

        [Fact]
        public unsafe void NullRequestIsRefused()
        {
            responses.Start();
            // The test is unsafe because NotifyRequest takes an EventData2 pointer; a null pointer
            // throws instead of returning false.
            var error = Assert.Throws<NemesisException>(() => ConnectionManager.Instance.NotifyRequest(simId, null));
            Assert.Equal(NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR, error.getExceptionCode());
        }

        [Fact]
        public void StartUpTaskRunsAtStart()
        {
            var task = new WriteByIDTask(new System.Collections.Generic.List<uint> { 0x55 }, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0, simId);
            responses.AddStartUpEvent(task);
            Assert.Empty(AnswersAfterAWhile());

            responses.Start();
            Assert.Equal(new uint[] { 0x55 }, WaitForAnswers(1, task)[0].Ids);
        }

        [Fact]
        public void StoppedTaskCanBeStartedAgainAndRemovedEventNoLongerMatches()
        {
            // A delay of 500 ms keeps the task Scheduled long enough for StopTask to catch it
            // before it answers.
            var task = new ReadParamAddrTask(0x1007, Task.CommandErrorCode.CMD_NO_ERROR, 0, 500, simId);
            int eventId = responses.AddEventTask(new ReadParamAddrEvent(data, 7), task);
            responses.Start();

            Send(CallbackData.RequestTypes.ReadAddrById, address: 7);
            Assert.Equal(Task.TaskState.Scheduled, task.State);
            // Stopping returns the task to Idle and drops its pending answer, which
            // AnswersAfterAWhile confirms.
            responses.StopTask(eventId);
            Assert.Equal(Task.TaskState.Idle, task.State);
            Assert.Empty(AnswersAfterAWhile());

            // StartTask runs the task again without any request.
            responses.StartTask(eventId);
            Assert.Single(WaitForAnswers(1, task));

            // Once the event is removed, requests no longer match and its id no longer resolves to
            // a task.
            responses.RemoveEvent(eventId);
            Assert.False(Send(CallbackData.RequestTypes.ReadAddrById, address: 7));
            var error = Assert.Throws<NemesisException>(() => responses.StartTask(eventId));
            Assert.Equal(NemesisExceptionCode_t.NEMESIS_ERR_NO_TASK_FOR_SPECIFIED_EVENT, error.getExceptionCode());
        }
    }
}
