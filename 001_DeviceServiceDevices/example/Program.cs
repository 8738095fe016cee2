/*
 * Waits for the control board to come up and exits with code 1 if none is found. It then sends a
 * fixed list of commands in turn and prints each result's public properties, read by reflection.
 */
using System;
using System.Linq;
using System.Threading;
using DeviceService.Devices;

// Finds the control board on the serial ports, submits each board command once and prints what
// each result holds.
var ucb = UCB.Factory();
ucb.Start();
// Polls every 100 ms for at most 600 rounds, so the board gets about 60 seconds to become
// available.
for (int i = 0; i < 600 && !ucb.Available; i++)
    Thread.Sleep(100);
// A MockUCB from the factory counts as no board.
if (!ucb.Available || ucb is MockUCB)
{
    Console.WriteLine("No control board found");
    return 1;
}

var sell = new Sell(new object[] { 3 });
sell.SellStatusChanged += (s, status) => Console.WriteLine($"  Sell progress: {status}");

iUCBCommand[] commands =
{
    new Status(), new Price(new object[] { 3 }), sell, new Sell(new object[] { 4, 900 }), new Events(), new Funds(),
    new Revision(), new Slaves(), new Slave(), new Sels(), new Disabled(), new Discount(), new Read(),
    new ReadSelectionPrices(), new Dex(), new Key(new object[] { 3 }), new Led(new object[] { 1 }),
    new MaxCredit(new object[] { 2000 }), new UcbSetting(new object[] { "vendtime", 5 }), new Escrow()
};

foreach (var command in commands)
{
    var result = ucb.SubmitCommand(command);
    Console.Write($"{command.GetType().Name}: ");
    if (result == null)
    {
        Console.WriteLine("no result");
        continue;
    }
    Console.WriteLine(string.Join(" | ", result.GetType().GetProperties().Select(p => $"{p.Name}={Show(p.GetValue(result))}")));
}

ucb.Stop();
return 0;

// Event lists become their readable texts with any parameter, and text loses the control character
// and its line breaks.
static string Show(object value) => value switch
{
    System.Collections.Generic.List<UCBEvent> events => string.Join(", ", events.Select(e => $"{e.GetReadableText((int)e.Event)} {(e.HasParameter() ? e.GetParameter() : "")}".Trim())),
    string text => text.Replace("\u0002", "").Replace("\r\n", " ").Trim(),
    _ => Convert.ToString(value)
};
