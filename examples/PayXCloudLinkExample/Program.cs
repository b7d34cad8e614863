// The library's example: a point of sale on the command line that takes its jobs through PayXCloudLinkController.
// dotnet run --project examples/PayXCloudLinkExample -- SETTINGS_FILE BASEURL COMMAND [ARGS]
// COMMAND: check | purchase AMOUNT SURCHARGE TXNREF | refund AMOUNT TXNREF | recover TXNREF | print TEXT
// Ctrl+C cancels the wait for an outcome.
using System.Globalization;
using Newtonsoft.Json;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink;
using WelraRix.Eftpos.PayXCloudLink.Models;

if (args.Length < 3)
{
    Console.WriteLine("Usage: SETTINGS_FILE BASEURL check | purchase AMOUNT SURCHARGE TXNREF | refund AMOUNT TXNREF | recover TXNREF | print TEXT");
    return 1;
}

// Newtonsoft maps the file's JSON properties onto SettingsObj by name; the base URL is passed
// separately from the settings.
var settings = JsonConvert.DeserializeObject<EftposControllerBase.SettingsObj>(File.ReadAllText(args[0]));
var controller = new PayXCloudLinkController(args[1], settings);
Console.WriteLine(controller.VersionInfo);
// A false return ends the run before any event is wired, printing the validation messages.
if (!controller.Initialise(out string errorMsg))
{
    Console.WriteLine(errorMsg);
    return 1;
}

controller.StatusUpdateEvent += (sender, e) => Console.WriteLine("Update: " + e.PayXText + " " + e.Text);
controller.LogEvent += (sender, e) => Console.WriteLine("Log: " + e.Text);
controller.PrintReceiptEvent += (sender, e) => Console.WriteLine("Receipt to print:" + Environment.NewLine + e.ReceiptText);
// The completion event may fire from the worker, or synchronously inside Purchase or Refund when
// the request fails; the task source carries either case to the final wait.
var done = new TaskCompletionSource<IbisResponse>();
controller.TransactionCompleteEvent += (sender, e) => done.TrySetResult(e);
Console.CancelKeyPress += (sender, e) =>
{
    // Keeps the process alive so that the cancelled wait can still report its outcome through the
    // completion event.
    e.Cancel = true;
    controller.Cancel();
};

// Invariant culture, so "12.34" parses the same way on every locale.
decimal Money(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);
switch (args[2])
{
    case "check":
        Console.WriteLine("The settings are complete.");
        return 0;
    case "purchase":
        // Cashout is always 0 and the sale id is 1 in this example.
        controller.Purchase(Money(args[3]), 0m, Money(args[4]), args[5], 1);
        break;
    case "refund":
        controller.Refund(Money(args[3]), args[4], 1);
        break;
    case "recover":
        controller.Recover(args[3]);
        break;
    case "print":
        // Print returns its response directly and raises no completion event, so the program exits
        // here.
        var printed = controller.Print(args[3]);
        Console.WriteLine(printed.HasError ? "Error: " + printed.ErrorMsg : "Printed.");
        return printed.HasError ? 1 : 0;
    default:
        Console.WriteLine("Unknown command: " + args[2]);
        return 1;
}

// Blocks until TransactionCompleteEvent hands over the outcome.
var outcome = done.Task.Result;
Console.WriteLine("Complete: " + outcome.IsTransactionComplete);
Console.WriteLine("Successful: " + outcome.IsTransactionSuccessful);
Console.WriteLine("Cancelled: " + outcome.Cancelled);
Console.WriteLine("Card: " + outcome.CardName);
Console.WriteLine("Reference: " + outcome.ProviderTxnRef);
Console.WriteLine("Response: " + outcome.TransactionResponse);
Console.WriteLine("Error: " + outcome.ErrorMsg);
Console.WriteLine("Receipt:" + Environment.NewLine + outcome.ReceiptText);
return outcome.IsTransactionSuccessful ? 0 : 1;
