using System.Linq;
using System.Net;
using System.Text;
using DeviceService;
using DeviceService.Devices;
using Xunit;

namespace Tests
{
    public class DeviceServiceTests
    {
        [Fact]
        public void HostDetailsAreReadFromThisMachine()
        {
            var service = new DeviceService.DeviceService();
            // With true, free memory comes back as a bare whole number; without it, the value
            // carries a " MB" suffix.
            Assert.True(int.TryParse(service.GetFreeMemory(true), out _), service.GetFreeMemory(true));
            Assert.EndsWith(" MB", service.GetFreeMemory());
            // GetIPAddress returns a task; the test blocks on it and expects an IPv4 address in
            // dotted form.
            var ip = service.GetIPAddress(false).Result;
            Assert.True(IPAddress.TryParse(ip, out var address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork, ip);
            Assert.False(string.IsNullOrEmpty(service.GetMacAddress()));
            // Through the fallback to the dotnet on sudo's PATH.
            Assert.Matches(@"^\d+\.\d+\.\d+", service.GetRuntimeVersion());
        }

        /// <summary>
        /// A device that only counts calls, so the registry test can see how often each device was
        /// started and stopped. Status is true while it has been started more often than stopped.
        /// </summary>
        class CountingDevice : iDevice
        {
            public int Starts, Stops;
            public void Start() => Starts++;
            public void Stop() => Stops++;
            public bool Status() => Starts > Stops;
        }

        /// <summary>
        /// A subtype, to see what a lookup by CountingDevice does when a derived device is also
        /// registered.
        /// </summary>
        class OtherDevice : CountingDevice { }

        [Fact]
        public void RegistryFindsDevicesByTypeAndStartsAndStopsThemAll()
        {
            var service = new DeviceService.DeviceService();
            var first = new CountingDevice();
            var other = new OtherDevice();
            service.AddDevice(first);
            service.AddDevice(other);
            // OtherDevice is also a CountingDevice, yet the CountingDevice lookup is expected to
            // give the device registered first. A type never registered gives null.
            Assert.Same(other, service.GetDevice<OtherDevice>());
            Assert.Same(first, service.GetDevice<CountingDevice>());
            Assert.Null(service.GetDevice<MockUCB>());
            service.StartAll();
            Assert.True(first.Status() && other.Status());
            service.StopAll();
            // StopAll must stop each device exactly once.
            Assert.Equal((1, 1), (first.Stops, other.Stops));
        }
    }

    public class CommandTests
    {
        /// <summary>
        /// Feeds the reply bytes to the command, then reads the parsed result through the
        /// iUCBCommand interface. The as cast turns a null result, or one of another type, into
        /// null.
        /// </summary>
        static T Answer<T>(UCBCommand command, string reply) where T : class
        {
            command.SetResponse(Encoding.ASCII.GetBytes(reply));
            return ((iUCBCommand)command).GetResult() as T;
        }

        [Fact]
        public void StatusParsesDoorStatusCreditAndTaggedFields()
        {
            var status = new Status();
            Assert.Equal("\u0002status?\r\n", status.GetCommand());
            // Fields are split on semicolons. 250 becomes a credit of 2.50, and tagged fields lose
            // their tag letter: F72 gives temperature "72", and RA12 gives pending selection
            // "A12". The leading 12 is expected to yield both the open door and
            // READY_EXACT_CHANGE.
            var result = Answer<StatusResult>(status, "\u0002status:12;250;F72;H1;S1;R4;RA12;E1\r\n");
            Assert.True(result.DoorOpen);
            Assert.Equal(UCBMachineStatus.READY_EXACT_CHANGE, result.Status);
            Assert.Equal(2.50m, result.Credit);
            Assert.Equal("72", result.Temperature);
            Assert.Equal(HealthStatus.DOOR_OPEN, result.HealthStatus);
            Assert.Equal(MotionSensorStatus.ENABLED, result.MotionSensorStatus);
            Assert.Equal(UCBMachineStatus.SELECTION_OK, result.CashlessStatus);
            Assert.Equal("A12", result.CashlessPendingSelection);
            Assert.True(result.EventsReady);
        }

        [Fact]
        public void MalformedOrMissingRepliesGiveNull()
        {
            // Replies cut short before their separator give null rather than a partial result.
            Assert.Null(Answer<StatusResult>(new Status(), "\u0002st\r\n"));
            Assert.Null(Answer<RevisionResult>(new Revision(), "\u0002RE\r\n"));
            // No reply is ever set, so GetResult is expected to give up after the command's
            // Timeout, return null and flag TimedOut.
            var silent = new Funds { Timeout = 10 };
            Assert.Null(((iUCBCommand)silent).GetResult());
            Assert.True(silent.TimedOut);
        }

        [Fact]
        public void PriceAndRevisionAndFunds()
        {
            var price = new Price(new object[] { 12 });
            Assert.Equal("\u0002price?12\r\n", price.GetCommand());
            // The fields in order: 150 is the price 1.50, 120 the discounted price 1.20, 01 the
            // status READY and 200 the credit 2.00.
            var p = Answer<PriceResult>(price, "\u0002price:150;120;01;200\r\n");
            Assert.Equal((1.50m, 1.20m, 2.00m, UCBMachineStatus.READY), (p.Amount, p.Discounted, p.Credit, p.Status));

            // The last dash-separated part is the firmware release; the rest, with its dash turned
            // into a space, is the machine id.
            var rev = Answer<RevisionResult>(new Revision(), "\u0002REV:VE-UCB-2.13\r\n");
            Assert.Equal(("VE UCB", "2.13"), (rev.MachineId, rev.FirmwareRelease));

            var funds = new Funds();
            Assert.Equal("\u0002Funds?\r\n", funds.GetCommand());
            // The command is sent as Funds? but answered under a credit label; 250 and 1000 become
            // cash 2.50 and cashless 10.00.
            var f = Answer<FundsResult>(funds, "\u0002credit:250;1000\r\n");
            Assert.Equal((2.50m, 10.00m), (f.Cash, f.Cashless));
        }

        [Fact]
        public void SellStaysPendingOnProgressAndCompletesOnATwoFieldReply()
        {
            var sell = new Sell(new object[] { 5 });
            // SetResponse returns whether the command is done. Status 03 counts as progress and
            // leaves the sell waiting for another reply. Status 04 ends it as SELECTION_OK, with
            // 350 read as a credit of 3.50.
            Assert.False(sell.SetResponse(Encoding.ASCII.GetBytes("\u0002status:03;500\r\n")));
            Assert.False(sell.Completed);
            Assert.True(sell.SetResponse(Encoding.ASCII.GetBytes("\u0002status:04;350\r\n")));
            var result = (SellResult)sell.GetResult();
            Assert.Equal((UCBMachineStatus.SELECTION_OK, 3.50m), (result.Status, result.Credit));
        }

        [Fact]
        public void EventsAreListedWithTextAndParameters()
        {
            var events = new Events();
            Assert.Equal("\u0002events?\r\n", events.GetCommand());
            // Events are semicolon-separated code:parameter pairs; the trailing 9 yields no entry,
            // so three events come out.
            var result = Answer<EventsResult>(events, "\u0002events:02:0;18:150;35:12;9\r\n");
            Assert.Equal(new[] { UCBEventTypes.EVENT_DOOR_OPEN, UCBEventTypes.EVENT_SELECTION_OK, UCBEventTypes.EVENT_SELECTION_UNAVAIL }, result.Events.Select(e => e.Event));
            var door = result.Events[0];
            // A parameter of 0 counts as none. Selection OK's 150 is shown as currency 1.50 in the
            // current culture, while selection-unavailable's 12 stays a plain number.
            Assert.False(door.HasParameter());
            Assert.Equal("Door Open", door.GetReadableText((int)door.Event));
            Assert.True(result.Events[1].HasParameter());
            Assert.Equal((1.50m).ToString("c"), result.Events[1].GetParameter());
            Assert.Equal("12", result.Events[2].GetParameter());
        }

        [Fact]
        public void SlavesAndSlave()
        {
            // Each digit flags one slave machine, with 1 meaning present; a reply of four digits
            // is rejected as null.
            var slaves = Answer<SlaveResult>(new Slaves(), "\u0002slaves:101\r\n");
            Assert.Equal((true, false, true), (slaves.SlaveMachine1, slaves.SlaveMachine2, slaves.SlaveMachine3));
            Assert.Null(Answer<SlaveResult>(new Slaves(), "\u0002slaves:1011\r\n"));
            Assert.Equal("\u0002slave?\r\n", new Slave().GetCommand());
            // The slave reply's label is padded with spaces to 30 characters before the colon, and
            // only the payload after it is kept.
            Assert.Equal("1;A1;3", Answer<UCBResponse>(new Slave(), "\u0002" + "slave inventory".PadRight(30) + ":1;A1;3\r\n").Response);
        }

        [Fact]
        public void ListingCommandsReturnTheirPayload()
        {
            // For these commands, Response is the raw text after the label's colon.
            Assert.Equal("A1;A2", Answer<UCBResponse>(new Sels(), "\u0002sels:A1;A2\r\n").Response);
            Assert.Equal("A2", Answer<UCBResponse>(new Disabled(), "\u0002disabled:A2\r\n").Response);
            Assert.Equal("A1;10", Answer<UCBResponse>(new Discount(), "\u0002discount:A1;10\r\n").Response);
            Assert.Equal("5", Answer<UCBResponse>(new UcbSetting(new object[] { "vendtime", 5 }), "\u0002option:5\r\n").Response);
            var read = new Read();
            Assert.True(read.Etx);
            Assert.Equal("part1\r\npart2\r\n", Answer<UCBResponse>(read, "\u0002part1\r\n\u0002part2\r\n\u0003").Response);
            Assert.Equal("\u0002read?sel.\r\n", new ReadSelectionPrices().GetCommand());
            Assert.Equal("DXS*1\r\n", Answer<UCBResponse>(new Dex(), "\u0002DXS*1\r\n\u0003").Response);
        }

        [Fact]
        public void SettingCommandsFrameTheirParametersAndAcceptOnlyAnEmptyAck()
        {
            Assert.Equal("\u0002key;3\r\n", new Key(new object[] { 3 }).GetCommand());
            // Key, unlike the other setting commands here, hands back the payload after its
            // reply's label.
            Assert.Equal("red", Answer<UCBResponse>(new Key(new object[] { 3 }), "\u0002buttons:red\r\n").Response);
            Assert.Equal("\u0002LED;1\r\n", new Led(new object[] { 1 }).GetCommand());
            Assert.Equal("\u0002MAXCREDIT;500;0\r\n", new MaxCredit(new object[] { 500 }).GetCommand());
            // A missing limit is sent as 0, and the second field is 0 in both cases.
            Assert.Equal("\u0002MAXCREDIT;0;0\r\n", new MaxCredit(new object[] { }).GetCommand());
            Assert.Equal("\u0002escrow\r\n", new Escrow().GetCommand());
            // An empty frame is the acknowledgement and reads as OK; a frame with any other body
            // reads as Error.
            Assert.Equal("OK", Answer<UCBResponse>(new Led(new object[] { 1 }), "\u0002\r\n").Response);
            Assert.Equal("Error", Answer<UCBResponse>(new Escrow(), "\u0002x\r\n").Response);
        }
    }
}
