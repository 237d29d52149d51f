/*
 * Checks that a configuration saved from one simulator loads into a second one and saves back to
 * exactly the same text. The test uses the base class's responses, data and simId and its request
 * helpers. The loaded tasks must carry the new simulator's id, and the loaded triggers must match
 * the same requests and use the new DataManager. It also checks task names loaded with no
 * parameters, that truncated input throws without leaving the simulator blocked, and what
 * CalibrationImporter saves for an empty list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NemesisCore;
using Xunit;
using Types = NemesisCore.CallbackData.RequestTypes;

namespace NemesisCore.Tests
{
    public class ConfigurationTests : SimulatorTest
    {
        /// <summary>
        /// Both sides of each comparison are written through the same writer type, so matching
        /// strings mean matching saved configurations.
        /// </summary>
        static string Save(IConfiguration configuration)
        {
            var writer = new StringWriter();
            configuration.SaveConfiguration(writer);
            return writer.ToString();
        }

        [Fact]
        public unsafe void EveryEventAndTaskSavesAndLoadsIntoAnotherSimulator()
        {
            var ok = Task.CommandErrorCode.CMD_NO_ERROR;
            responses.AddEventTask(new ReadByAddrEvent(data, 0x3000, 4, 2, 1), new ReadByAddrTask(0x3000, new byte[] { 1, 2 }, 1, 5, simId));
            responses.AddEventTask(new ReadByIdEvent(data, Ids(0x10, 0x11)), new ReadByIDTask(Values(0x10, "42"), Task.CommandErrorCode.CMD_ERR_INVALID_PARAMETER, 0, 0, simId));
            responses.AddEventTask(new ReadParamAddrEvent(data, 0x40) { SrcAddr = Tester }, new ReadParamAddrTask(0x4000, ok, 0, 0, simId));
            responses.AddEventTask(new ServiceEvent(data, new byte[] { 0x10, 0x03 }, "session"), new ServiceTask(new byte[] { 0x10, 0x03 }, new byte[] { 0x50 }, Task.CommandResponseType.CMD_RESP_NACK, 0, 0, simId));
            responses.AddEventTask(new WriteByAddrEvent(data, 0x5000, 4, 1, new byte[] { 9, 8 }), new WriteByAddrTask(0x5000, 2, 4, 1, ok, 0, 0, simId));
            responses.AddEventTask(new WriteByIdEvent(data, new Dictionary<uint, string> { [0x60] = "7" }), new WriteByIDTask(new List<uint> { 0x60 }, ok, 0, 0, simId));
            var sequence = new List<Task> { new ReadParamAddrTask(0x4000, ok, 0, 0, simId), new StartStopTask(1, StartStopEnum_t.STOP, 0, 0, simId) };
            // ResponseTask wraps a sequence of two tasks, so saving and loading must cover nested
            // tasks too.
            responses.AddEventTask(new BroadcastEvent(data, Ids(0x20)), new ResponseTask(sequence, true, simId));
            // A start-up task has no request trigger, so it shows up only in the text comparison
            // and not among the triggers checked below.
            responses.AddStartUpEvent(new BroadcastTask(new List<BroadcastTask.ParameterDataT> { new BroadcastTask.ParameterDataT { parameterID = 0x20, value = "5" } }, 0, 100, simId));
            string saved = Save(responses);

            // A null callback is accepted, because NotifyRequest calls the callback only when it
            // is not null.
            int loadedSim = ConnectionManager.Instance.StartSimulator(ConnectionManager.ConnInstructionProtocol.CONN_INST_UDS, ConnectionManager.ConnByteOrder.CONN_BO_MSB, null);
            ResponseManager loaded = ConnectionManager.Instance.GetResponseManager(loadedSim);
            loaded.LoadConfiguration(new StringReader(saved));
            Assert.Equal(saved, Save(loaded));
            // Every task must carry loadedSim, not the id of the simulator that saved it.
            Assert.All(loaded.EventList.Values, task => Assert.Equal(loadedSim, task.SimId));

            var triggers = loaded.EventList.Keys.Where(eventData => null != eventData.eventTrigger).Select(eventData => eventData.eventTrigger).ToList();
            // Only entries that have a trigger are kept. Seven are expected, one for each
            // AddEventTask call.
            Assert.Equal(7, triggers.Count);
            // The indexes assume EventList keeps the events in the order they were added above.
            Assert.True(Request(request => triggers[0].isMatched(request), Types.ReadByAddr, address: 0x3000, length: 2));
            Assert.True(Request(request => triggers[1].isMatched(request), Types.ReadById, new uint[] { 0x11 }));
            Assert.True(Request(request => triggers[2].isMatched(request), Types.ReadAddrById, address: 0x40));
            // The same request from a different source does not match, because SrcAddr was set to
            // Tester before saving.
            Assert.False(Request(request => triggers[2].isMatched(request), Types.ReadAddrById, address: 0x40, source: Tester + 1));
            Assert.True(Request(request => triggers[3].isMatched(request), Types.Service, bytes: new byte[] { 0x10, 0x03 }));
            Assert.True(Request(request => triggers[4].isMatched(request), Types.WriteByAddr, bytes: new byte[] { 9, 8 }, address: 0x5000));
            Assert.True(Request(request => triggers[5].isMatched(request), Types.WriteById, new uint[] { 0x60 }));
            Assert.True(Request(request => triggers[6].isMatched(request), Types.ReadById, new uint[] { 0x20 }));
            // The loaded trigger must use the loaded simulator's DataManager, not the one it was
            // saved with.
            Assert.Same(ConnectionManager.Instance.GetDataManager(loadedSim), triggers[0].DataMgr);

            // A task loaded with no parameters still has a name.
            Assert.Equal("ReadByIDTask[0]: ", TaskStreamBuilder.LoadTaskFromStream(new StringReader("ReadByIDTask\n0\n0\n0\n0\n")).DisplayName);
            Assert.Equal("WriteByIDTask[0]: ", TaskStreamBuilder.LoadTaskFromStream(new StringReader("WriteByIDTask\n0\n0\n0\n0\n")).DisplayName);

            // A configuration cut short fails to load, and leaves the simulator usable from any thread.
            Assert.ThrowsAny<System.Exception>(() => loaded.LoadConfiguration(new StringReader("0\n1\n")));
            // StopTask runs on another thread and must finish within 1000 ms. A lock held by the
            // failed load on the test thread would block it.
            Assert.True(System.Threading.Tasks.Task.Run(() => loaded.StopTask(-1)).Wait(1000));
        }

        [Fact]
        public void CalibrationImporterSavesItsEmptyList()
        {
            var writer = new StringWriter();
            CalibrationImporter.Instance.SaveSimulatorConfig(writer);
            // An empty list is saved as a count of 0 followed by a newline.
            Assert.Equal("0" + writer.NewLine, writer.ToString());
        }
    }
}
