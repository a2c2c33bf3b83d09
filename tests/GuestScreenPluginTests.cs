/*
 * Integration tests that run GuestScreenPlugin over InMemoryHost and a local loyalty server on a
 * free port, with GuestScreenConfig.json written beside the test assembly. Put replaces an order
 * and its kitchen order under ids derived from the number, so repeated calls look like edits of
 * one order. Start sets PluginContext, creates the plug-in and counts its publications. Results
 * are polled with WaitUntil, and absence is asserted after a sleep. xUnit makes a new instance per
 * test, so each test has its own host, tags file and server, all released in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Plugin.App.Models.ElectronicQueue;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Xunit;
using static Resto.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus;

#nullable enable
namespace Plugin.App.Tests;

/// <summary>
/// Runs the plug-in as its host does, over the in-memory host and the loyalty stand-in.
/// </summary>
public sealed class GuestScreenPluginTests : IDisposable
{
    private static readonly DateTime Open = new(2026, 1, 1, 10, 0, 0);
    private static readonly Client Anna = new(Guid.NewGuid(), "Anna");
    private static readonly Client Boris = new(Guid.NewGuid(), "Boris");
    private static readonly Client Vera = new(Guid.NewGuid(), "Vera");

    private readonly InMemoryHost _host = new();
    private readonly string _tagsFile = Path.GetTempFileName();
    private readonly string _loyaltyUrl;
    private readonly LoyaltyServer.LoyaltyServer _loyaltyServer;
    private GuestScreenPlugin? _plugin;
    private int _publications;

    private ElectronicQueueState Queue => _plugin!.EqContext.DynamicContext.Queue;

    public GuestScreenPluginTests()
    {
        // Port 0 lets the system pick a free port; the listener is stopped so that the loyalty
        // server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _loyaltyUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        // The first two clients get tags; the third client is missing from the file, so it gets a
        // 404 and a null tag.
        File.WriteAllText(_tagsFile, JsonConvert.SerializeObject(new Dictionary<Guid, string> { [Anna.Id] = "gold", [Boris.Id] = "silver" }));
        _loyaltyServer = new(_loyaltyUrl, _tagsFile);
        WriteConfig("Orders");
    }

    [Fact]
    public void StartUpBuildsTheQueueFromKitchenOrders()
    {
        Put(1, Anna, Open.AddMinutes(1), Processing1);
        // Replaces the kitchen order from Put with timed items, so the expected change time is the
        // later one, seven minutes after opening.
        _host.Add(new KitchenOrder(Id(1, 1), 1, Id(1, 0), [
            new KitchenOrderItem(Processing1, Processing1BeginTime: Open.AddMinutes(2)),
            new KitchenOrderItem(Processed, ProcessingCompleteTime: Open.AddMinutes(7))]));
        // All items are Processed, so order 2 is ready at its bill time. Order 3 has no bill, so
        // it is ready at its open time.
        Put(2, null, Open.AddMinutes(1), Processed);
        Put(3, null, null, Processed, Processed);
        // An Idle item keeps order 4 off the board, and a Served item keeps order 5 off the board.
        Put(4, null, null, Idle, Processed);
        Put(5, null, null, Processed, Served);
        // Its base order id is unknown to the host, where GetOrderById throws. The assertions
        // expect start-up to succeed without it.
        _host.Add(new KitchenOrder(Id(6, 1), 6, Guid.Empty, [new KitchenOrderItem(Processing1)]));
        var console = new StringWriter();
        // Captures standard output, where the plug-in's logger writes.
        Console.SetOut(console);

        Start();

        var inProgress = Assert.Single(Queue.InProgress);
        Assert.Equal(("1", "Anna", Anna.Id, "Kiosk", Open.AddMinutes(7)),
            (inProgress.Number, inProgress.GuestName, inProgress.ClientId, inProgress.OrderSource, inProgress.StatusChangedAt));
        // Sorted by number, because the order within Ready is not asserted.
        Assert.Equal([("2", Open.AddMinutes(1)), ("3", Open)],
            Queue.Ready.Select(x => (x.Number, x.StatusChangedAt)).OrderBy(x => x.Number));
        Assert.Contains("Сработало событие изменения контекста", console.ToString());
    }

    [Fact]
    public void KitchenChangesMoveOrdersThroughTheQueue()
    {
        Start();
        // A kitchen order whose base order is missing, given time to be handled, after which later
        // changes are still expected to arrive.
        _host.Add(new KitchenOrder(Id(6, 1), 6, Guid.Empty, [new KitchenOrderItem(Processing1)]));
        Thread.Sleep(300);
        Put(1, null, null, Processing1, Processing2);
        WaitUntil(() => Queue.InProgress.Any(x => x.Number == "1"));
        Put(1, null, null, Processed, Processed);
        WaitUntil(() => Queue.Ready.Any(x => x.Number == "1") && Queue.InProgress.Count == 0);
        // One item goes back to Processing3, so the order is expected to move from Ready back to
        // InProgress.
        Put(1, null, null, Processed, Processing3);
        WaitUntil(() => Queue.InProgress.Any(x => x.Number == "1") && Queue.Ready.Count == 0);

        var publications = _publications;
        // Two edits back to back, ready and then served. Exactly one publication is expected, so
        // the short ready state must not be published by itself.
        Put(1, null, null, Processed, Processed);
        Put(1, null, null, Served, Processed);
        WaitUntil(() => Queue.InProgress.Count == 0);
        Thread.Sleep(300);
        Assert.Empty(Queue.Ready);
        Assert.Equal(publications + 1, _publications);
    }

    [Fact]
    public void ChangesAreIgnoredOnATerminalThatIsNotTheMainOne()
    {
        // GetMainTerminalId then returns Guid.Empty, which differs from the host terminal's id.
        _host.IsMainTerminal = false;
        Start();
        Put(1, null, null, Processing1);
        Thread.Sleep(500);
        Assert.Empty(Queue.InProgress);
    }

    [Fact]
    public void OrdersCarryTheirClientsLoyaltyTags()
    {
        Put(1, Anna, null, Processing1);
        Start();
        WaitUntil(() => Tag("1") == "gold");
        Put(2, Boris, null, Processed);
        WaitUntil(() => Tag("2") == "silver");

        // The tag follows the client: it changes with a new client, becomes null with no client,
        // and returns with the first client.
        Put(1, Boris, null, Processing1);
        WaitUntil(() => Tag("1") == "silver");
        Put(1, null, null, Processing1);
        WaitUntil(() => Tag("1") is null);
        Put(1, Anna, null, Processing1);
        WaitUntil(() => Tag("1") == "gold");

        var publications = _publications;
        Put(2, Vera, null, Processed);
        // Waits for a new publication showing the third client's name with a null tag.
        WaitUntil(() => _publications > publications && Tag("2") is null && Queue.Ready.Single().GuestName == "Vera");
    }

    [Fact]
    public void SettingsChangeTheHashAndUnchangedEventsPublishNothing()
    {
        Put(1, null, null, Processing1);
        Start();
        var hash = _plugin!.EqContext.DynamicContext.StaticContextHash;
        var publications = _publications;
        // An identical order and kitchen order are expected to publish nothing.
        Put(1, null, null, Processing1);
        Thread.Sleep(500);
        Assert.Equal(publications, _publications);

        WriteConfig("Queue");
        // The settings edit is checked through the next publication, which this change causes.
        Put(2, null, null, Processing1);
        WaitUntil(() => _publications > publications);
        Assert.NotEqual(hash, _plugin.EqContext.DynamicContext.StaticContextHash);
    }

    [Fact]
    public void ChangesNoLongerArriveAfterThePluginIsDisposed()
    {
        Start();
        // The queue stays readable after Dispose but should no longer follow the host.
        _plugin!.Dispose();
        Put(1, null, null, Processing1);
        Thread.Sleep(500);
        Assert.Empty(Queue.InProgress);
    }

    public void Dispose()
    {
        _plugin?.Dispose();
        _loyaltyServer.Dispose();
        File.Delete(_tagsFile);
    }

    private void Start()
    {
        PluginContext.Operations = _host;
        PluginContext.Notifications = _host;
        _plugin = new GuestScreenPlugin();
        // Interlocked keeps increments from different threads from being lost.
        _plugin.EqContext.DynamicContextChanged.Subscribe(_ => Interlocked.Increment(ref _publications));
    }

    /// <summary>
    /// Matches the GuestScreenConfig shape; a new title changes the ElectronicQueue section.
    /// </summary>
    private void WriteConfig(string title) => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "GuestScreenConfig.json"),
        JsonConvert.SerializeObject(new { ElectronicQueue = new { Title = title }, LoyaltyServerUrl = _loyaltyUrl }));

    /// <summary>
    /// Kind 0 is the order and kind 1 its kitchen order; Id(3, 1) has 3 in its first field and 1 in
    /// its second.
    /// </summary>
    private static Guid Id(int number, short kind) => new(number, kind, 0, new byte[8]);

    /// <summary>Adds or replaces order <paramref name="number"/> and its kitchen order.</summary>
    private void Put(int number, Client? client, DateTime? billTime, params KitchenOrderItemProcessingStatus[] statuses)
    {
        if (client is not null)
        {
            _host.Add(client);
        }
        // Open time is fixed and the origin is "Kiosk", which the tests expect as OrderSource.
        // Items carry statuses without times.
        _host.Add(new Order(Id(number, 0), number, client is null ? [] : [client.Id], "Kiosk", Open, billTime));
        _host.Add(new KitchenOrder(Id(number, 1), number, Id(number, 0), statuses.Select(x => new KitchenOrderItem(x)).ToList()));
    }

    /// <summary>
    /// Null both when the order is on neither list and when it has no tag.
    /// </summary>
    private string? Tag(string number)
        => Queue.InProgress.Concat(Queue.Ready).FirstOrDefault(x => x.Number == number)?.LoyaltyTag;

    /// <summary>Polls, for five seconds at most; the queue's lists may change while they are read.</summary>
    private static void WaitUntil(Func<bool> condition)
    {
        // 250 rounds of 20 ms make five seconds.
        for (var i = 0; i < 250; i++)
        {
            try
            {
                // Reading a List while it is being changed throws InvalidOperationException, as
                // does Single on an empty list; both are retried.
                if (condition())
                {
                    return;
                }
            }
            catch (InvalidOperationException)
            {
            }
            Thread.Sleep(20);
        }
        Assert.Fail("timed out");
    }
}
