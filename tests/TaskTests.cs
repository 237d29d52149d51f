/*
 * Checks what each task type puts into its answer and how tasks are scheduled: repeating
 * broadcasts, start/stop tasks, sub-task sequences and configuration updates. Answer registers an
 * event with its task, sends the matching request and returns the one new answer. Answers build up
 * in the session over a test, and events are never removed within it. Each case therefore uses its
 * own ids or addresses and reads its answer at the count taken before sending.
 */
using System.Collections.Generic;
using System.Linq;
using ModuleSupport;
using NemesisCore;
using RequestCode;
using Xunit;
using Types = NemesisCore.CallbackData.RequestTypes;

namespace NemesisCore.Tests
{
    public class TaskTests : SimulatorTest
    {
        /// <summary>
        /// Records the answer count before sending, then waits for one more answer and for the task
        /// to be idle; with two earlier answers, before is 2 and the returned answer is the one at
        /// index 2.
        /// </summary>
        SessionResponse Answer(Event trigger, Task task, Types type, uint[] ids = null, byte[] bytes = null, uint address = 0, uint length = 0)
        {
            responses.AddEventTask(trigger, task);
            int before = Answers().Count;
            Assert.True(Send(type, ids, bytes, address, length));
            return WaitForAnswers(before + 1, task)[before];
        }

        [Fact]
        public void EachTaskAnswersWithItsData()
        {
            responses.Start();
            // A ReadByID task answers with each id and its configured value string, here 0x10 with
            // "42".
            var answer = Answer(new ReadByIdEvent(data, Ids(0x10)), new ReadByIDTask(Values(0x10, "42"), 0, 0, simId), Types.ReadById, new uint[] { 0x10 });
            Assert.True(answer.Positive);
            Assert.Equal(new uint[] { 0x10 }, answer.Ids);
            Assert.Equal(new[] { "42" }, answer.Values);

            answer = Answer(new ReadByAddrEvent(data, 0x3000, 4, 2, 1), new ReadByAddrTask(0x3000, new byte[] { 0xAB, 0xCD }, 0, 0, simId), Types.ReadByAddr, address: 0x3000, length: 2);
            Assert.True(answer.Positive);
            Assert.Equal(0x3000u, answer.Address);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, answer.Bytes);

            answer = Answer(new ReadParamAddrEvent(data, 0x40), new ReadParamAddrTask(0x4000, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0, simId), Types.ReadAddrById, address: 0x40);
            Assert.True(answer.Positive);
            Assert.Equal(0x4000u, answer.Address);

            // The answer carries the address and a length of 1 from the WriteByAddr task.
            answer = Answer(new WriteByAddrEvent(data, 0x5000, 4, 1, new byte[] { 9 }), new WriteByAddrTask(0x5000, 1, 4, 1, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0, simId), Types.WriteByAddr, bytes: new byte[] { 9 }, address: 0x5000);
            Assert.True(answer.Positive);
            Assert.Equal((0x5000u, 1u), (answer.Address, answer.Length));

            answer = Answer(new WriteByIdEvent(data, new Dictionary<uint, string> { [0x60] = "" }), new WriteByIDTask(new List<uint> { 0x60 }, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0, simId), Types.WriteById, new uint[] { 0x60 });
            Assert.True(answer.Positive);
            Assert.Equal(new uint[] { 0x60 }, answer.Ids);

            // The response type becomes the answer's Status, ServiceIds echoes the request bytes
            // 10 03, and Bytes carries the task's 50 03.
            answer = Answer(new ServiceEvent(data, new byte[] { 0x10, 0x03 }, ""), new ServiceTask(new byte[] { 0x10, 0x03 }, new byte[] { 0x50, 0x03 }, Task.CommandResponseType.CMD_RESP_ACK_INT, 0, 0, simId), Types.Service, bytes: new byte[] { 0x10, 0x03 });
            Assert.True(answer.Positive);
            Assert.Equal((byte)Task.CommandResponseType.CMD_RESP_ACK_INT, answer.Status);
            Assert.Equal(new byte[] { 0x10, 0x03 }, answer.ServiceIds);
            Assert.Equal(new byte[] { 0x50, 0x03 }, answer.Bytes);
        }

        [Fact]
        public void ErrorCodeAnswersNegatively()
        {
            responses.Start();
            // Any error code other than CMD_NO_ERROR makes the answer negative, with Code holding
            // the same number as an ErrorKind.
            var answer = Answer(new ReadByIdEvent(data, Ids(0x10)), new ReadByIDTask(Values(0x10, "42"), Task.CommandErrorCode.CMD_ERR_INVALID_PARAMETER, 0, 0, simId), Types.ReadById, new uint[] { 0x10 });
            Assert.False(answer.Positive);
            Assert.Equal((ErrorKind)Task.CommandErrorCode.CMD_ERR_INVALID_PARAMETER, answer.Code);

            // The error code is set through the initializer, because this ServiceTask constructor
            // takes the response type instead.
            var nack = new ServiceTask(new byte[] { 0x27 }, new byte[0], Task.CommandResponseType.CMD_RESP_NACK, 0, 0, simId) { ErrorCode = Task.CommandErrorCode.CMD_ERR_PENDING_RESPONSE };
            answer = Answer(new ServiceEvent(data, new byte[] { 0x27 }, ""), nack, Types.Service, bytes: new byte[] { 0x27 });
            Assert.False(answer.Positive);
            Assert.Equal((ErrorKind)Task.CommandErrorCode.CMD_ERR_PENDING_RESPONSE, answer.Code);

            // A broadcast over a parameter the data manager doesn't know answers for that one alone.
            data.AddParameter(0x20, "Speed", DataManager.DisplayDataType.Integer, 0x200, "");
            // Only 0x20 is registered with the data manager; 0x21 is not.
            var parameters = new List<BroadcastTask.ParameterDataT> { new BroadcastTask.ParameterDataT { parameterID = 0x20 }, new BroadcastTask.ParameterDataT { parameterID = 0x21 } };
            responses.AddEventTask(new ReadParamAddrEvent(data, 0x21), new BroadcastTask(parameters, 0, 20, simId));
            Send(Types.ReadAddrById, address: 0x21);
            // Two answers came earlier, so index 2 is the broadcast's; this wait does not require
            // the broadcast to be idle.
            answer = WaitForAnswers(3)[2];
            Assert.False(answer.Positive);
            Assert.Equal(ErrorKind.UDS_NRC_REQUEST_OUT_OF_RANGE, answer.Code);
            Assert.Equal(new uint[] { 0x21 }, answer.Ids);
        }

        [Fact]
        public void BroadcastRepeatsUntilStoppedAndStartsAgain()
        {
            // Registering 0x20 with the data manager makes each broadcast answer carry id 0x20.
            data.AddParameter(0x20, "Speed", DataManager.DisplayDataType.Integer, 0x200, "");
            var broadcast = new BroadcastTask(new List<BroadcastTask.ParameterDataT> { new BroadcastTask.ParameterDataT { parameterID = 0x20, value = "1" } }, 0, 20, simId);
            // The start-up event's id is what the StartStopTasks use to reach the broadcast.
            int broadcastEvent = responses.AddStartUpEvent(broadcast);
            var stop = new StartStopTask(broadcastEvent, StartStopEnum_t.STOP, 0, 0, simId);
            var start = new StartStopTask(broadcastEvent, StartStopEnum_t.START, 0, 0, simId);
            responses.AddEventTask(new ServiceEvent(data, new byte[] { 0x85, 0x02 }, ""), stop);
            responses.AddEventTask(new ServiceEvent(data, new byte[] { 0x85, 0x01 }, ""), start);
            responses.Start();

            // Three answers arrive with no request at all, because the start-up broadcast repeats
            // by itself.
            var answers = WaitForAnswers(3);
            Assert.All(answers, answer => Assert.Equal(new uint[] { 0x20 }, answer.Ids));
            Send(Types.Service, bytes: new byte[] { 0x85, 0x02 });
            // A count of 0 makes this wait only for the stop task and the broadcast to be idle;
            // the count at that moment is the baseline, and it must not grow over the next 300 ms.
            int stopped = WaitForAnswers(0, stop, broadcast).Count;
            Assert.Equal(stopped, AnswersAfterAWhile().Count);

            // The start service resumes the broadcast, giving three more answers after the
            // baseline.
            Send(Types.Service, bytes: new byte[] { 0x85, 0x01 });
            WaitForAnswers(stopped + 3);
            // A second stop after the restart must leave the broadcast idle again.
            Send(Types.Service, bytes: new byte[] { 0x85, 0x02 });
            WaitForAnswers(0, stop, broadcast);
        }

        [Fact]
        public void ResponseTaskPlaysSubTasksInTurn()
        {
            var first = new ReadParamAddrTask(0x1111, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0, simId);
            var second = new ReadParamAddrTask(0x2222, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0, simId);
            // Without autorun, each request plays the next sub-task and wraps around, so three
            // requests give 0x1111, 0x2222, 0x1111.
            var sequence = new ResponseTask(new List<Task> { first, second }, false, simId);
            responses.AddEventTask(new ReadParamAddrEvent(data, 7), sequence);
            responses.Start();

            for (int i = 1; i <= 3; i++)
            {
                Send(Types.ReadAddrById, address: 7);
                // Waiting for the sequence and both sub-tasks to be idle keeps the next request
                // from arriving while a sub-task is still busy.
                WaitForAnswers(i, sequence, first, second);
            }
            Assert.Equal(new uint[] { 0x1111, 0x2222, 0x1111 }, Answers().Select(answer => answer.Address));
        }

        [Fact]
        public void AutoRunResponseTaskCyclesUntilStopped()
        {
            var first = new ReadParamAddrTask(0x1111, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0, simId);
            var second = new ReadParamAddrTask(0x2222, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0, simId);
            // With autorun and a 10 ms delay, one request starts a cycle that keeps answering in
            // the order 0x1111, 0x2222, 0x1111, 0x2222.
            var cycle = new ResponseTask(new List<Task> { first, second }, true, simId) { Delay = 10 };
            int eventId = responses.AddEventTask(new ReadParamAddrEvent(data, 7), cycle);
            responses.Start();

            Send(Types.ReadAddrById, address: 7);
            WaitForAnswers(4);
            // Stopping the event stops the whole cycle; once all three tasks are idle, the count
            // must stay where it is.
            responses.StopTask(eventId);
            int stopped = WaitForAnswers(0, cycle, first, second).Count;
            Assert.Equal(stopped, AnswersAfterAWhile().Count);
            Assert.Equal(new uint[] { 0x1111, 0x2222, 0x1111, 0x2222 }, Answers().Take(4).Select(answer => answer.Address));
        }

        [Fact]
        public void UpdatedValueIsInTheNextAnswer()
        {
            var byId = new ReadByIDTask(Values(0x10, "1"), 0, 0, simId);
            var byAddr = new ReadByAddrTask(0x3000, new byte[] { 1 }, 0, 0, simId);
            var inSequence = new ReadByIDTask(Values(0x11, "1"), 0, 0, simId);
            var sequence = new ResponseTask(new List<Task> { inSequence }, false, simId);
            responses.Start();

            // Updates made before the tasks are linked to events still show in their first
            // answers.
            byId.UpdateConfiguration(0x10, "2");
            // The new value "AB" is taken as text, so the answer bytes are the ASCII codes of A
            // and B.
            byAddr.UpdateConfiguration(0x3000, "AB");
            // The update is given to the sequence and reaches its sub-task for id 0x11.
            sequence.UpdateConfiguration(0x11, "3");
            Assert.Equal(new[] { "2" }, Answer(new ReadByIdEvent(data, Ids(0x10)), byId, Types.ReadById, new uint[] { 0x10 }).Values);
            Assert.Equal(new byte[] { (byte)'A', (byte)'B' }, Answer(new ReadByAddrEvent(data, 0x3000, 4, 2, 1), byAddr, Types.ReadByAddr, address: 0x3000, length: 2).Bytes);
            // The sequence is linked only after the two earlier answers, so its answer is at index
            // 2.
            responses.AddEventTask(new ReadByIdEvent(data, Ids(0x11)), sequence);
            Send(Types.ReadById, new uint[] { 0x11 });
            Assert.Equal(new[] { "3" }, WaitForAnswers(3, sequence, inSequence)[2].Values);
        }
    }
}
