/*
 * Requests the machine's event list, splits the reply into semicolon-separated entries and turns
 * each into a UCBEvent holding a numeric type, a parameter string and the local time of parsing.
 * EventLookup adds extension methods that say whether an event type carries a parameter, format
 * that parameter as a count or a currency amount, and resolve display names through EventTypeName.
 * EventTypeName holds one static entry per event number from 0 to 38 and builds its lookup list
 * lazily on an instance's first lookup. EventLookup keeps its working values in static fields
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'Events' Command format.
    /// reads events data from machine
    /// </summary>
    public class Events : UCBCommand, iUCBCommand
    {
        private string param = string.Empty;
        private byte[] trimmedResponse;
        /// <summary>
        /// Stays null until a reply parses, so a first call that times out returns null.
        /// </summary>
        private EventsResult result;
        private string[] eventsArray;
        private int eventID = default;
        /// <summary>
        /// GetResult clears and refills this one list, and the EventsResult it returns points at
        /// the same list, so a second GetResult on the same object changes what an earlier caller
        /// holds.
        /// </summary>
        List<UCBEvent> events = new List<UCBEvent>();
        private string strresult = string.Empty;

        public Events()
        {
            Completed = false;
            Etx = false;
            Name = "Events List";
            Timeout = 1000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            return string.Format("\u0002events?\r\n");
        }

        public iUCBResponse GetResult()
        {
            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Drops 8 leading and 2 trailing bytes; a reply under 10 bytes throws here,
                    // the catch logs it and result is left as it was.
                    trimmedResponse = new byte[response.Length - 10];
                    Buffer.BlockCopy(response, 8, trimmedResponse, 0, response.Length - 10);

                    strresult = System.Text.Encoding.ASCII.GetString(trimmedResponse);

                    // An empty payload splits into a single empty entry, which the length test
                    // below skips, leaving an empty event list.
                    eventsArray = strresult.Split(';');

                    this.events.Clear();

                    if (eventsArray is not null) { 
                        foreach (var ev in eventsArray)
                        {
                            // Entries of three characters or fewer are skipped, since two digits
                            // of event number, one separating character and at least one parameter
                            // character are needed.
                            if (!string.IsNullOrEmpty(ev) && ev.Length > 3) { 
                                // Character 2 is dropped: for an entry made of "05", one separator
                                // character and "250", the parameter is "250" and the event number
                                // 5.
                                param = ev.Substring(3);

                                // Entries whose first two characters are not a number are dropped
                                // without a log; any number that parses is cast to the enum even
                                // when no named member matches it.
                                if (Int32.TryParse(ev.Substring(0, 2), out eventID)) { 

                                    // Occurance is the time of parsing on this host, not a time
                                    // reported by the machine, so every event from one reply gets
                                    // nearly the same stamp.
                                    this.events.Add(new UCBEvent()
                                    {
                                        Event = (UCBEventTypes)eventID,
                                        Parameter = param,
                                        Occurance = DateTime.Now
                                    });
                                }
                            }
                        }
                    }

                    result = new EventsResult()
                    {
                        Response = strresult,
                        Events = this.events
                    };

                    // Logs the raw payload at Info level on each successful parse.
                    logger.Info($"events result: {strresult}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Response keeps the trimmed payload text, including entries the parser skipped.
    /// </summary>
    public class EventsResult : iUCBResponse
    {
        public List<UCBEvent> Events { get; set; }
        public string Response { get; set; }
    }

    /// <summary>
    /// Parameter is the raw text after the separator; the EventLookup extensions interpret it.
    /// </summary>
    public class UCBEvent
    {
        public UCBEventTypes Event { get; set; }
        public string Parameter { get; set; }
        public DateTime Occurance { get; set; }
    }

    /// <summary>
    /// names is one shared EventTypeName whose list is built on first use, and param, result and
    /// present are static scratch values shared by all callers of these extensions.
    /// </summary>
    public static class EventLookup
    {
        static EventTypeName names = new EventTypeName();
        static string param = string.Empty;
        static decimal result = new decimal();
        static bool present = false;

        /// <summary>
        /// The name comes from ID alone; IDs 0 to 38 resolve, and any other ID makes GetEventByID
        /// return null, so reading Name throws a NullReferenceException.
        /// </summary>
        public static string GetReadableText(this UCBEvent ucbev, int ID) 
        {
            return names.GetEventByID(ID).Name;
        }

        /// <summary>
        /// Starts from true and clears it for the twelve listed types; every other type, including
        /// values with no named member, reports a parameter.
        /// </summary>
        public static bool HasParameter(this UCBEvent ucbev)
        {
            present = true;
            switch (ucbev.Event) {
                case UCBEventTypes.EVENT_NULL:
                case UCBEventTypes.EVENT_POWER_UP:
                case UCBEventTypes.EVENT_DOOR_OPEN:
                case UCBEventTypes.EVENT_DOOR_CLOSED:
                case UCBEventTypes.EVENT_BILL_REJECT:
                case UCBEventTypes.EVENT_CARD_OUT:
                case UCBEventTypes.EVENT_ESCROW:
                case UCBEventTypes.EVENT_FORCE_ESCROW:
                case UCBEventTypes.EVENT_STACKER_FULL:
                case UCBEventTypes.EVENT_HEALTH_TIMEOUT_ON:
                case UCBEventTypes.EVENT_HEALTH_TIMEOUT_OFF:
                case UCBEventTypes.EVENT_PROGRAMMING_OPTION_SAVING:
                    present = false;
                    break;
            }
            return present;
        }

        /// <summary>
        /// Returns an empty string when the parameter is not a decimal. Selection-unavailable
        /// events return the number as parsed, so "12" stays "12"; every other type treats it as
        /// cents, so "250" becomes 2.50 in the current culture's currency format, such as "$2.50"
        /// under en-US.
        /// </summary>
        public static string GetParameter(this UCBEvent ucbev)
        {
            param = string.Empty;
            if (decimal.TryParse(ucbev.Parameter, out result))
            {
                if (ucbev.Event == UCBEventTypes.EVENT_SELECTION_UNAVAIL)
                {
                    param = result.ToString();
                } else
                {
                    param = (result / 100m).ToString("c");
                }
            }

            return param;
        }
    }

    /// <summary>
    /// The static fields are the name entries; an instance made with the parameterless constructor
    /// is used to look them up by number.
    /// </summary>
    public class EventTypeName
    {

        public static EventTypeName EVENT_NULL = new EventTypeName(0, "NULL");
        public static EventTypeName EVENT_POWER_UP = new EventTypeName(1, "Power Up");
        public static EventTypeName EVENT_DOOR_OPEN = new EventTypeName(2, "Door Open");
        public static EventTypeName EVENT_DOOR_CLOSED = new EventTypeName(3, "Door Closed");
        public static EventTypeName EVENT_AUDIT_READOUT = new EventTypeName(4, "Audit Readout");
        public static EventTypeName EVENT_COIN_IN_CASHBOX = new EventTypeName(5, "Coin In Cashbox");
        public static EventTypeName EVENT_COIN_IN_TUBE = new EventTypeName(6, "Coin In Tube");
        public static EventTypeName EVENT_COIN_OUT = new EventTypeName(7, "Coin Out");
        public static EventTypeName EVENT_COIN_PAYOUT = new EventTypeName(8, "Coin Payout");
        public static EventTypeName EVENT_COIN_REJECT = new EventTypeName(9, "Coin Reject");
        public static EventTypeName EVENT_BILL_IN = new EventTypeName(10, "Bill In");
        public static EventTypeName EVENT_BILL_ESCROW = new EventTypeName(11, "Bill Escrow");
        public static EventTypeName EVENT_BILL_OUT = new EventTypeName(12, "Bill Out");
        public static EventTypeName EVENT_BILL_REJECT = new EventTypeName(13, "Bill Reject");
        public static EventTypeName EVENT_CARD_IN = new EventTypeName(14, "Card In");
        public static EventTypeName EVENT_CARD_REVALUE_LIMIT = new EventTypeName(15, "Card Revalue Limit");
        public static EventTypeName EVENT_CARD_OUT = new EventTypeName(16, "Card Out");
        public static EventTypeName EVENT_SELECTION_START = new EventTypeName(17, "Selection Started");
        public static EventTypeName EVENT_SELECTION_OK = new EventTypeName(18, "Selection OK");
        public static EventTypeName EVENT_SELECTION_FAILED = new EventTypeName(19, "Selection Failed");
        public static EventTypeName EVENT_ESCROW = new EventTypeName(20, "Escrow");
        public static EventTypeName EVENT_ASK_CHANGE = new EventTypeName(21, "Ask Change");
        public static EventTypeName EVENT_TOKEN_IN_CASHBOX = new EventTypeName(22, "Token in Cashbox");
        public static EventTypeName EVENT_TOKEN_IN_TUBE = new EventTypeName(23, "Token In Tube");
        public static EventTypeName EVENT_TOKEN_IN = new EventTypeName(24, "Token In");
        public static EventTypeName EVENT_TOKEN_ESCROW = new EventTypeName(25, "Token Escrow");
        public static EventTypeName EVENT_FORCE_ESCROW = new EventTypeName(26, "Force Escrow");
        public static EventTypeName EVENT_STACKER_FULL = new EventTypeName(27, "Stacker Full");
        public static EventTypeName EVENT_SELECTION_WIN = new EventTypeName(28, "Selection Win");
        public static EventTypeName EVENT_BILL_RECYCLE = new EventTypeName(29, "Bill Recycle");
        public static EventTypeName EVENT_BILL_MANUAL_FILL_RECYCLE = new EventTypeName(30, "Bill Manual Fill Recycle");
        public static EventTypeName EVENT_BILL_MANUAL_DISPENSE = new EventTypeName(31, "Bill Manual Dispense");
        public static EventTypeName EVENT_BILL_TRANSFER_RECYCLE = new EventTypeName(32, "Bill Transfer Recycle");
        public static EventTypeName EVENT_HEALTH_TIMEOUT_ON = new EventTypeName(33, "Health Timeout ON");
        public static EventTypeName EVENT_HEALTH_TIMEOUT_OFF = new EventTypeName(34, "Health Timeout OFF");
        public static EventTypeName EVENT_SELECTION_UNAVAIL = new EventTypeName(35, "Selection Unavailable");
        public static EventTypeName EVENT_BILL_PAYOUT = new EventTypeName(36, "Bill Payout");
        public static EventTypeName EVENT_PROGRAMMING_OPTION_SAVING = new EventTypeName(37, "Programming Option Saving");
        public static EventTypeName EVENT_SELECTION_ON_WAIT = new EventTypeName(38, "Selection On Wait");

        public int ID { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Built from the static entries on an instance's first lookup, so each EventTypeName used
        /// for lookups keeps its own copy.
        /// </summary>
        private List<EventTypeName> EventTypeList;
        public EventTypeName() { }
        /// <summary>
        /// ID and Name have private setters, so an entry's number and text cannot be changed after
        /// construction.
        /// </summary>
        public EventTypeName(int id, string name)
        {
            this.ID = id;
            this.Name = name;
        }

        /// <summary>
        /// Linear search by ID: 12 returns the Bill Out entry, and an ID outside 0 to 38 returns
        /// null.
        /// </summary>
        public EventTypeName GetEventByID(int id)
        {
            // The list is built only when it is null or empty, which is the case on an instance's
            // first call.
            if (this.EventTypeList is null || this.EventTypeList.Any() == false) 
            {
                this.EventTypeList = new List<EventTypeName>()
                {
                    EVENT_NULL,
                    EVENT_POWER_UP,
                    EVENT_DOOR_OPEN,
                    EVENT_DOOR_CLOSED,
                    EVENT_AUDIT_READOUT,
                    EVENT_COIN_IN_CASHBOX,
                    EVENT_COIN_IN_TUBE,
                    EVENT_COIN_OUT,
                    EVENT_COIN_PAYOUT,
                    EVENT_COIN_REJECT,
                    EVENT_BILL_IN,
                    EVENT_BILL_ESCROW,
                    EVENT_BILL_OUT,
                    EVENT_BILL_REJECT,
                    EVENT_CARD_IN,
                    EVENT_CARD_REVALUE_LIMIT,
                    EVENT_CARD_OUT,
                    EVENT_SELECTION_START,
                    EVENT_SELECTION_OK,
                    EVENT_SELECTION_FAILED,
                    EVENT_ESCROW,
                    EVENT_ASK_CHANGE,
                    EVENT_TOKEN_IN_CASHBOX,
                    EVENT_TOKEN_IN_TUBE,
                    EVENT_TOKEN_IN,
                    EVENT_TOKEN_ESCROW,
                    EVENT_FORCE_ESCROW,
                    EVENT_STACKER_FULL,
                    EVENT_SELECTION_WIN,
                    EVENT_BILL_RECYCLE,
                    EVENT_BILL_MANUAL_FILL_RECYCLE,
                    EVENT_BILL_MANUAL_DISPENSE,
                    EVENT_BILL_TRANSFER_RECYCLE,
                    EVENT_HEALTH_TIMEOUT_ON,
                    EVENT_HEALTH_TIMEOUT_OFF,
                    EVENT_SELECTION_UNAVAIL,
                    EVENT_BILL_PAYOUT,
                    EVENT_PROGRAMMING_OPTION_SAVING,
                    EVENT_SELECTION_ON_WAIT
                };
            }

            return EventTypeList.Where(x => x.ID == id).FirstOrDefault();
        }
    }
}
