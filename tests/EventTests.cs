/*
 * Checks each event type's matching rule. Check registers an event with a throwaway task and sends
 * three requests: its own, the same request with other data, and a request of another type with
 * the same data. Only the first may match. Send's return tells whether any event matched. Each
 * event is removed afterwards, so no earlier event can match a later case.
 */
using System;
using System.Collections.Generic;
using NemesisCore;
using Xunit;
using Types = NemesisCore.CallbackData.RequestTypes;

namespace NemesisCore.Tests
{
    public class EventTests : SimulatorTest
    {
        /// <summary>
        /// Adds the event, sends its own request, the same request with other data, and a request
        /// of another type carrying the same data; only the first matches.
        /// </summary>
        void Check(Event trigger, Func<bool> own, Func<bool> otherData, Func<bool> otherType)
        {
            // The empty write task only gives the event something to trigger; answers are not
            // checked here.
            var task = new WriteByIDTask(new List<uint>(), Task.CommandErrorCode.CMD_NO_ERROR, 0, 0, simId);
            int eventId = responses.AddEventTask(trigger, task);
            // DisplayName is the assertion message, naming the event whose case failed.
            Assert.True(own(), trigger.DisplayName);
            Assert.False(otherData(), trigger.DisplayName);
            Assert.False(otherType(), trigger.DisplayName);
            // Without this removal, an earlier event such as the ReadById one over 0x10 could
            // match a later request and hide a wrong result.
            responses.RemoveEvent(eventId);
        }

        [Fact]
        public void EachEventMatchesOnlyItsOwnRequest()
        {
            responses.Start();
            // A request for a subset of the event's ids (0x10, 0x12) matches; one containing 0x13,
            // outside the set, does not.
            Check(new ReadByIdEvent(data, Ids(0x10, 0x11, 0x12)),
                () => Send(Types.ReadById, new uint[] { 0x10, 0x12 }),
                () => Send(Types.ReadById, new uint[] { 0x10, 0x13 }),
                () => Send(Types.WriteById, new uint[] { 0x10 }));
            // A broadcast event over 0x20 is triggered by a ReadById request for 0x20, but not by
            // a ReadAddrById request carrying the same number.
            Check(new BroadcastEvent(data, Ids(0x20)),
                () => Send(Types.ReadById, new uint[] { 0x20 }),
                () => Send(Types.ReadById, new uint[] { 0x21 }),
                () => Send(Types.ReadAddrById, address: 0x20));
            // Extra id 0x31 beyond the event's write ids fails the match.
            Check(new WriteByIdEvent(data, new Dictionary<uint, string> { [0x30] = "1" }),
                () => Send(Types.WriteById, new uint[] { 0x30 }),
                () => Send(Types.WriteById, new uint[] { 0x30, 0x31 }),
                () => Send(Types.ReadById, new uint[] { 0x30 }));
            // Service bytes must match in full; the one-byte prefix 0x10 alone does not match.
            Check(new ServiceEvent(data, new byte[] { 0x10, 0x03 }, ""),
                () => Send(Types.Service, bytes: new byte[] { 0x10, 0x03 }),
                () => Send(Types.Service, bytes: new byte[] { 0x10 }),
                () => Send(Types.WriteByAddr, bytes: new byte[] { 0x10, 0x03 }));
            // The near miss differs only in lengthSize 2 against Send's default of 1, so the event
            // checks the request's length field size.
            Check(new WriteByAddrEvent(data, 0x2000, 4, 1, new byte[] { 1, 2 }),
                () => Send(Types.WriteByAddr, bytes: new byte[] { 1, 2 }, address: 0x2000),
                () => Send(Types.WriteByAddr, bytes: new byte[] { 1, 2 }, address: 0x2000, lengthSize: 2),
                () => Send(Types.Service, bytes: new byte[] { 1, 2 }, address: 0x2000));
            // The requested length must equal the event's: 8 does not match 16.
            Check(new ReadByAddrEvent(data, 0x3000, 4, 16, 1),
                () => Send(Types.ReadByAddr, address: 0x3000, length: 16),
                () => Send(Types.ReadByAddr, address: 0x3000, length: 8),
                () => Send(Types.WriteByAddr, address: 0x3000, length: 16));
            // For ReadAddrById, the parameter id travels in the request's address field.
            Check(new ReadParamAddrEvent(data, 0x40),
                () => Send(Types.ReadAddrById, address: 0x40),
                () => Send(Types.ReadAddrById, address: 0x41),
                () => Send(Types.ReadByAddr, address: 0x40));
        }
    }
}
