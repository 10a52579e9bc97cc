/*
 * Exercises the dispatcher module against a live server process. ServerFixture launches the
 * process, reads the address it announces, and sets the static AddressClientManager.ServiceAddress
 * and SettingsCenter.Folder. Recorder takes the terminal's roles and turns each callback into a
 * text line in a thread-safe queue. The tests then poll those lines with Until or Wait for the
 * expected substring, waiting at most ten seconds. Each test loads a new XDDispatcher, connects
 * slots, drives logins, orders, layers, history and settings, and calls Stop at the end. Parallel
 * runs are turned off because the static settings and the one server process are shared by every
 * test.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ICore;
using pb.services;
using QUATALOR.Client.History;
using XDealingServerDispatcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the dealing-server stand-in on 127.0.0.1 and points the terminal's settings at it.</summary>
public sealed class ServerFixture : IDisposable
{
    /// <summary>
    /// The process starts while the field is initialized, before the constructor body runs.
    /// Standard input is redirected so a test can send commands such as drop. Standard output is
    /// redirected so the constructor can read the address.
    /// </summary>
    public readonly Process Server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "DealingServer.dll")}\" 127.0.0.1 0 0")
    {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
    });

    public ServerFixture()
    {
        // The first output line is skipped. The last space-separated word of the second line
        // becomes the service address. Each ReadLine blocks until the server has written that
        // line.
        Server.StandardOutput.ReadLine();
        AddressClientManager.ServiceAddress = Server.StandardOutput.ReadLine().Split(' ').Last();
        // A new temporary folder keeps settings saved by earlier runs from reaching these tests.
        SettingsCenter.Folder = Directory.CreateTempSubdirectory().FullName;
    }

    /// <summary>
    /// The server process is killed once all tests in the class have finished.
    /// </summary>
    public void Dispose() => Server.Kill();
}

/// <summary>Records what the terminal is told, as the terminal stand-in prints it.</summary>
public sealed class Recorder : IApplication, ILog, IModuleEventsReceiver, IDispatcherSlotEventsReceiver, ILayerEventsReceiver
{
    /// <summary>
    /// Callbacks arrive on other threads while the test thread reads, so the lines are kept in a
    /// ConcurrentQueue.
    /// </summary>
    public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
    /// <summary>
    /// The default subscription is All. One test sets it to Stock to check that a layer filters
    /// events.
    /// </summary>
    public LayerEventsReceiverSubscribtions Subscriptions { get; set; } = LayerEventsReceiverSubscribtions.All;
    public ILog Log => this;
    void Add(string line) => Lines.Enqueue(line);
    /// <summary>
    /// The match is on a substring anywhere in any line, old lines included. For example,
    /// Wait("accepted") is satisfied by the first acceptance ever recorded.
    /// </summary>
    public bool Has(string text) => Lines.Any(l => l.Contains(text));

    public void Wait(string text) => Dispatch.Until(() => Has(text), text);
    /// <summary>
    /// Log text is dropped, so only events become lines.
    /// </summary>
    public void Write(string message) { }
    public void OnModuleStarted(IModule module) => Add("started");
    public void OnModuleStopped(IModule module) => Add("stopped");
    /// <summary>
    /// The line "state True True" marks a connected, ready slot. The replication test uses it to
    /// ignore lines from before the reconnection.
    /// </summary>
    public void OnSlotStateChanged(IDispatcherSlot slot) => Add($"state {slot.IsConnected} {slot.IsReady}");
    public void OnSlotMessage(IDispatcherSlot slot, string message) => Add(message);
    /// <summary>
    /// Only the best buy and sell prices, at index 0, go into the line.
    /// </summary>
    public void OnStock(ILayer layer, ContractOrderStock stock) => Add($"stock {layer.Name} {stock.BuyPrices[0]} {stock.SellPrices[0]}");
    public void OnTick(ILayer layer, TickGraphicData tick) => Add($"tick {layer.Name} {tick.Direction} {tick.Amount} {tick.Price}");
    public void OnDynamicParams(ILayer layer) => Add("params " + layer.Name);
    public void OnOrderSucceed(ILayer layer, long id, OrderAction direction, decimal amount, double price) => Add($"accepted {id} {direction} {amount} {price}");
    /// <summary>
    /// The refusal reason is appended after the direction, as in "refused Buy trading is blocked".
    /// </summary>
    public void OnOrderFailed(ILayer layer, OrderAction direction, decimal amount, double price, OrderOpFailed failed) => Add($"refused {direction} {failed.Reason}");
    public void OnOrderCancelled(ILayer layer, long id, int result) => Add($"cancelled {id}");
    public void OnOrderCancelFailed(ILayer layer, long id, int result, OrderOpFailed failed) => Add($"cancel refused {id} {failed.Reason}");
    public void OnOrderStateChanged(ILayer layer, OrderAction action, long id, OrderState state, double price, decimal amount, decimal remain, DateTime time) => Add($"order {id} {state}");
    /// <summary>
    /// The line is split on spaces by the tests. Fields 2 and 3 are direction and amount, and field
    /// 4 is the price.
    /// </summary>
    public void OnTrade(ILayer layer, long id, long orderId, TradeAction direction, double price, decimal amount, DateTime time) => Add($"trade {orderId} {direction} {amount} {price}");
    public void OnPositionUpdate(ILayer layer, decimal amount, double price, decimal variationMargin, decimal commission) => Add($"position {layer.Name} {amount}");
    public void OnReplication(ILayer layer, bool begin) => Add("replication " + begin);
    public void OnReplicatedOrder(ILayer layer, OrderAction action, long id, decimal amount, double price) => Add($"replicated {id}");
    public void OnStopOrder(ILayer layer, double price, decimal amount, OrderAction direction, StopOrderType type, StopOrderMethod method, int throwRange, int id, StopOrderState state, OrderOpFailed failed) => Add($"stop {id} {state}");
    /// <summary>
    /// Each candle becomes Open/High/Low/Close/Volume, and candles are separated by spaces.
    /// </summary>
    public void OnCandles(ILayer layer, Candle[] candles) => Add("candles " + string.Join(" ", candles.Select(c => $"{c.Open}/{c.High}/{c.Low}/{c.Close}/{c.Volume}")));
    public void OnClusters(ILayer layer, Cluster[] clusters) => Add("clusters " + string.Join(" ", clusters.Select(c => $"{c.Price}:{c.Volume}")));
}

/// <summary>
/// IClassFixture gives every test in this class the same ServerFixture, and so the same server
/// process and its state.
/// </summary>
public class Dispatch : IClassFixture<ServerFixture>
{
    readonly ServerFixture server;
    public Dispatch(ServerFixture server) { this.server = server; }

    /// <summary>
    /// Polls every 20 ms for up to 10 seconds, then checks the condition once more. The assertion
    /// reports the final state, and the message names what was awaited.
    /// </summary>
    internal static void Until(Func<bool> condition, string what)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < 10000) Thread.Sleep(20);
        Assert.True(condition(), "waited for " + what);
    }

    /// <summary>Loads and starts the module as the terminal does.</summary>
    static (XDDispatcherSlot.XDDispatcher, Recorder) Load()
    {
        // The application and the module-events receiver are attached before Start, so the started
        // event is recorded. Receivers are added to every slot after Start.
        var dispatcher = new XDDispatcherSlot.XDDispatcher(new byte[0]);
        var terminal = new Recorder();
        dispatcher.AcceptApplication(terminal);
        dispatcher.AddModuleEventsReceiver(terminal);
        dispatcher.Start();
        for (int i = 0; i < dispatcher.SlotsCount; i++) dispatcher.GetSlot(i).AddDispatcherSlotEventsReceiver(terminal);
        return (dispatcher, terminal);
    }

    /// <summary>
    /// Picks a public server by index, sets the credentials, connects manually and blocks until the
    /// slot reports IsReady. The first listed server is the default.
    /// </summary>
    static IDispatcherSlot Connect(XDDispatcherSlot.XDDispatcher dispatcher, int slotIndex, string login, string password, int server = 0)
    {
        IDispatcherSlot slot = dispatcher.GetSlot(slotIndex);
        slot.PublicServerInfo = dispatcher.PublicServersInfo[server];
        slot.Account = login;
        slot.Password = password;
        slot.ConnectManually();
        Until(() => slot.IsReady, login + " ready");
        return slot;
    }

    [Fact]
    public void LoadAndStart()
    {
        var (dispatcher, terminal) = Load();
        // After Start the module is expected to run with three slots and to have raised the
        // started event.
        Assert.Equal((true, "XDealingServerDispatcher", 3, true), (dispatcher.IsRunning, dispatcher.ModuleID, dispatcher.SlotsCount, terminal.Has("started")));
        Assert.False(string.IsNullOrEmpty(dispatcher.ModuleName));
        Assert.NotNull(dispatcher.Version);
        // GetIndexOfSlot reverses GetSlot for the same index.
        Assert.Equal(2, dispatcher.GetIndexOfSlot(dispatcher.GetSlot(2)));
        Assert.Same(dispatcher, dispatcher.GetSlot(1).Dispatcher);
        dispatcher.Stop();
        Assert.Equal((false, true), (dispatcher.IsRunning, terminal.Has("stopped")));
    }

    [Fact]
    public void ServersListedAndKeptForTheNextStart()
    {
        var (dispatcher, _) = Load();
        // The server list and its order come from the address service the fixture pointed to.
        Assert.Equal(new[] { "Europe 1", "Europe 2", "Asia 1" }, dispatcher.PublicServersInfo.Select(s => s.Name));
        Assert.Equal(5, dispatcher.MaxOrdersForSecurity);
        dispatcher.Stop();
        string address = AddressClientManager.ServiceAddress;
        // Port 1 on loopback gives an address service that can't be reached. Getting three servers
        // anyway shows that the list saved by the previous start is used. The finally block
        // restores the static address for the other tests.
        AddressClientManager.ServiceAddress = "127.0.0.1:1";
        try
        {
            (dispatcher, _) = Load();
            Assert.Equal(3, dispatcher.PublicServersInfo.Count);
            dispatcher.Stop();
        }
        finally
        {
            AddressClientManager.ServiceAddress = address;
        }
    }

    [Fact]
    public void ConnectAuthorizeAndDisconnect()
    {
        var (dispatcher, terminal) = Load();
        IDispatcherSlot slot = dispatcher.GetSlot(0);
        slot.PublicServerInfo = dispatcher.PublicServersInfo[0];
        (slot.Account, slot.Password) = ("alice", "bad");
        slot.ConnectManually();
        // After a wrong password the slot must report the refusal. Once the attempt has ended, it
        // must be neither connected nor marked as having been connected.
        terminal.Wait("wrong login or password");
        Until(() => !slot.IsTryingToConnect, "the refusal to end the attempt");
        Assert.False(slot.IsConnected || slot.WasСonnected);

        slot = Connect(dispatcher, 0, "alice", "alice-pw");
        Assert.Equal(("alice", true, true), (slot.UserID, slot.WasСonnected, terminal.Has("authorized as alice")));
        // Server time must be within one minute of local UTC.
        Assert.InRange(slot.ServerTime.UtcDateTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        slot.DisconnectManually();
        // A manual disconnect clears IsConnected and IsReady and records that it was manual.
        Assert.Equal((false, false, true), (slot.IsConnected, slot.IsReady, slot.WasDisconnectedManually));
        dispatcher.Stop();
    }

    [Fact]
    public void LostConnectionRestoredAndAnalogServerTried()
    {
        var (dispatcher, terminal) = Load();
        // Analog servers are enabled before connecting. The slot asks for the second listed server
        // yet is expected to end up on the first one.
        dispatcher.IsConnectAnalogServers = true;
        IDispatcherSlot slot = Connect(dispatcher, 0, "alice", "alice-pw", server: 1);
        Assert.Equal("Europe 1", slot.PublicServerInfo.Name);
        // The drop command goes to the server's standard input. The test expects a connection-lost
        // message and then an automatic return to the ready state.
        server.Server.StandardInput.WriteLine("drop");
        terminal.Wait("connection lost");
        Until(() => slot.IsReady, "the reconnection");
        Assert.True(slot.WasСonnected && !slot.IsReconnecting);
        dispatcher.Stop();
    }

    [Fact]
    public void ContractsAndAccountData()
    {
        var (dispatcher, terminal) = Load();
        IDispatcherSlot slot = Connect(dispatcher, 1, "carol", "carol-pw");
        // By the time the slot is ready, its contracts table has been filled.
        Assert.True(slot.IsContractsUpdated);
        // Price steps are keyed by price thresholds 0 and 1000, and the step from 1000 upward is
        // 0.05.
        Assert.Equal(new[] { 0.0, 1000.0 }, slot.ContractsTable["ETHUSD"].PriceSteps.Select(s => s.Key));
        Assert.Equal(0.05, slot.ContractsTable["ETHUSD"].PriceSteps[1].Value);
        Assert.Equal(new[] { "USDT", "ETH" }, slot.AvailableWallets);
        // The first wallet is in use by default, the log level is Error, and four log levels are
        // offered.
        Assert.Equal(("USDT", "Error", 4), (slot.UsedWallet, slot.LogLevel, slot.AvailableLogLevels.Count));
        Assert.True(slot.CheckFeature(DispatcherSlotFeature.MoneyPool));
        slot.UsedWallet = "ETH";
        slot.LogLevel = "Debug";
        // The setters take effect only when the server answers, so the test polls for the new
        // values.
        Until(() => slot.UsedWallet == "ETH" && slot.LogLevel == "Debug", "the choice back from the server");
        slot.BaseExchangeCurrency = "EUR";
        // A currency the server does not offer is reported as a message rather than an exception.
        terminal.Wait("Currency 'EUR' is not offered");
        Assert.True(slot.SendToMoneyPool(500));
        terminal.Wait("balance 1500, money pool 500");
        terminal.Wait("top profiters: ");
        // The wrong current password is refused. The correct one changes the password, and a
        // reconnection with it must succeed.
        slot.ChangePassword("nope", "x");
        terminal.Wait("passwd refused");
        slot.ChangePassword("carol-pw", "carol-new");
        terminal.Wait("passwd done");
        slot.DisconnectManually();
        slot.ConnectManually();
        Until(() => slot.IsReady, "the connection with the new password");
        // The original password is set back because later tests log in to the same server process
        // with it.
        slot.ChangePassword("carol-new", "carol-pw");
        terminal.Wait("passwd done");
        dispatcher.Stop();
    }

    [Fact]
    public void LayersDeliverOnlyWhatIsSubscribed()
    {
        var (dispatcher, terminal) = Load();
        IDispatcherSlot slot = Connect(dispatcher, 0, "alice", "alice-pw");
        // Orders are refused while TradingIsBlocked is set, as the Trading test shows, so it is
        // cleared first.
        dispatcher.TradingIsBlocked = false;
        ILayer layer = slot.InvokeLayer(slot.ContractsTable["ETHUSD"]);
        // Asking again for the same contract returns the live layer rather than a new one.
        Assert.Same(layer, slot.InvokeLayer(slot.ContractsTable["ETHUSD"]));
        var bookOnly = new Recorder { Subscriptions = LayerEventsReceiverSubscribtions.Stock };
        layer.AddLayerEventsReceiver(bookOnly);
        layer.AddLayerEventsReceiver(terminal);
        Until(() => layer.IsStockReceived && layer.IsDynamicParameterAvailable(ContractDynamicParameterType.OpenPrice), "book and parameters");
        // Prices are compared with a 1e-6 tolerance through PriceComparer, because the upper limit
        // is the product 3050 × 1.1 in floating point.
        Assert.Equal((3100.0, 3050.0 * 1.1), (layer.GetDynamicParameterValue(ContractDynamicParameterType.OpenPrice), layer.GetDynamicParameterValue(ContractDynamicParameterType.UpperPriceLimit)), new PriceComparer());
        // Buy prices fall and sell prices rise away from the best level at index 0.
        Assert.True(layer.LastStock.BuyPrices[0] > layer.LastStock.BuyPrices[1] && layer.LastStock.SellPrices[0] < layer.LastStock.SellPrices[1]);
        // Selling at the best buy price is expected to trade at once and produce a sell tick.
        layer.SendOrder(OrderAction.Sell, layer.LastStock.BuyPrices[0], 1, OrderFlags.None);
        terminal.Wait("tick ETHUSD Sell 1");
        Assert.Equal(TickDirection.Sell, layer.LastTick.Direction);
        // More than one line means a new book arrived after the trade. Every line being a stock
        // line shows the Stock-only subscription held back the other events.
        Until(() => bookOnly.Lines.Count > 1, "the book after the trade");
        Assert.All(bookOnly.Lines, l => Assert.StartsWith("stock", l));
        bool destroyed = false;
        ((XDDispatcherSlot.XDLayer)layer).Destroyed += l => destroyed = true;
        // Removing one of two receivers keeps the layer alive. Removing the last one destroys it,
        // and the next InvokeLayer returns a new layer.
        layer.RemoveLayerEventsReceiver(bookOnly);
        Assert.False(destroyed);
        layer.RemoveLayerEventsReceiver(terminal);
        Assert.True(destroyed && ((XDDispatcherSlot.XDLayer)layer).IsDestroyed);
        Assert.NotSame(layer, slot.InvokeLayer(slot.ContractsTable["ETHUSD"]));
        dispatcher.Stop();
    }

    /// <summary>
    /// Compares both tuple items within 1e-6. The constant hash code leaves equality entirely to
    /// Equals.
    /// </summary>
    class PriceComparer : System.Collections.Generic.IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) x, (double, double) y) => Math.Abs(x.Item1 - y.Item1) < 1e-6 && Math.Abs(x.Item2 - y.Item2) < 1e-6;
        public int GetHashCode((double, double) obj) => 0;
    }

    /// <summary>Alice rests an offer between the book's best prices and Bob takes it.</summary>
    static (ILayer, ILayer) Cross(XDDispatcherSlot.XDDispatcher dispatcher, Recorder terminal)
    {
        // Two slots with different logins each open a layer on the same contract, and both layers
        // report to one recorder.
        ILayer alice = Connect(dispatcher, 0, "alice", "alice-pw").InvokeLayer(dispatcher.GetSlot(0).ContractsTable["BTCUSD"]);
        ILayer bob = Connect(dispatcher, 1, "bob", "bob-pw").InvokeLayer(dispatcher.GetSlot(1).ContractsTable["BTCUSD"]);
        alice.AddLayerEventsReceiver(terminal);
        bob.AddLayerEventsReceiver(terminal);
        Until(() => alice.IsStockReceived && alice.IsReplicationsDone, "the book");
        // The resting sell is placed 2.3 below the best sell price, and the buyer then takes it at
        // that price.
        double price = alice.LastStock.SellPrices[0] - 2.3;
        dispatcher.TradingIsBlocked = false;
        alice.SendOrder(OrderAction.Sell, price, 0.5m, OrderFlags.None);
        // Any acceptance line satisfies this wait. This fresh recorder has none before this order.
        terminal.Wait($"accepted");
        bob.SendOrder(OrderAction.Buy, price, 0.5m, OrderFlags.None);
        // The recorder hears both layers, so the trade is complete when two trade lines, one per
        // side, have arrived.
        Until(() => terminal.Lines.Count(l => l.StartsWith("trade ")) == 2, "both sides of the trade");
        return (alice, bob);
    }

    [Fact]
    public void Trading()
    {
        var (dispatcher, terminal) = Load();
        IDispatcherSlot slot = Connect(dispatcher, 0, "alice", "alice-pw");
        ILayer layer = slot.InvokeLayer(slot.ContractsTable["BTCUSD"]);
        layer.AddLayerEventsReceiver(terminal);
        Until(() => layer.IsStockReceived, "the book");
        // Directly after Load, trading is blocked, so SendOrder returns false and the reason is
        // reported.
        Assert.False(layer.SendOrder(OrderAction.Buy, 50000, 1, OrderFlags.None));
        terminal.Wait("refused Buy trading is blocked");
        dispatcher.TradingIsBlocked = false;
        Assert.True(layer.SendOrder(OrderAction.Buy, 54000.3, 1, OrderFlags.None));
        terminal.Wait("accepted");
        long id = long.Parse(terminal.Lines.First(l => l.StartsWith("accepted")).Split(' ')[1]);
        // The order was sent at 54000.3, but the accepted line reports 54000.5, so the server does
        // not keep the sent price unchanged.
        Assert.EndsWith("Buy 1 54000.5", terminal.Lines.First(l => l.StartsWith("accepted")));
        Until(() => layer.LastStock.BuyPrices.Contains(54000.5), "the order in the book");
        // Four more buys make five accepted orders. The sixth is refused as too many, which
        // matches MaxOrdersForSecurity of 5 checked earlier.
        for (int i = 0; i < 4; i++) layer.SendOrder(OrderAction.Buy, 54000 - i, 1, OrderFlags.None);
        Until(() => terminal.Lines.Count(l => l.StartsWith("accepted")) == 5, "five orders");
        Assert.False(layer.SendOrder(OrderAction.Buy, 53990, 1, OrderFlags.None));
        terminal.Wait("refused Buy too many orders");
        layer.CancelOrder(id.ToString());
        terminal.Wait($"cancelled {id}");
        terminal.Wait($"order {id} Cancelled");
        // An id with no active order gets a cancel refusal carrying the server's reason.
        layer.CancelOrder("12345");
        terminal.Wait("cancel refused 12345 no such active order");
        // The first stop order is expected to get id 1 and become Active, then Cancelled.
        layer.SendStopOrder(50000, 1, OrderAction.Sell, StopOrderType.StopLoss, StopOrderMethod.Market, 0);
        terminal.Wait("stop 1 Active");
        layer.CancelStopOrder("1", StopOrderType.StopLoss);
        terminal.Wait("stop 1 Cancelled");
        dispatcher.Stop();

        (dispatcher, terminal) = Load();
        Cross(dispatcher, terminal);
        // Fields 2 and 3 of each trade line give direction and amount. Sorting makes the check
        // independent of which side was reported first.
        Assert.Equal(new[] { "Buy 0.5", "Sell 0.5" }, terminal.Lines.Where(l => l.StartsWith("trade ")).Select(l => string.Join(" ", l.Split(' ')[2..4])).OrderBy(l => l));
        Until(() => terminal.Lines.Count(l => l.StartsWith("position BTCUSD")) >= 2 && terminal.Lines.Count(l => l.EndsWith("Filled")) == 2, "positions and filled orders");
        dispatcher.Stop();
    }

    [Fact]
    public void PendingOrdersFollowTheReplication()
    {
        // The first run leaves five resting buys on the server. The second run places none, so the
        // orders that count against the limit reach it only through replication.
        for (int run = 0; run < 2; run++)
        {
            var (dispatcher, terminal) = Load();
            IDispatcherSlot slot = Connect(dispatcher, 2, "carol", "carol-pw");
            ILayer layer = slot.InvokeLayer(slot.ContractsTable["ETHUSD"]);
            layer.AddLayerEventsReceiver(terminal);
            dispatcher.TradingIsBlocked = false;
            if (run == 0)
            {
                layer.SendOrder(OrderAction.Buy, 3000, 1, OrderFlags.None);
                terminal.Wait("accepted");
                Assert.EndsWith("Buy 1 3000", terminal.Lines.First(l => l.StartsWith("accepted")));
                // Together with the first buy, this gives five resting orders, the per-security
                // maximum.
                for (int i = 1; i < 5; i++) layer.SendOrder(OrderAction.Buy, 3000 - i, 1, OrderFlags.None);
            }

            // The replication that answers the layer's subscription on a new connection, not one of the old connection.
            slot.DisconnectManually();
            // The lines are cleared before reconnecting. The SkipWhile below then ignores anything
            // recorded before the new ready state.
            terminal.Lines.Clear();
            slot.ConnectManually();
            Until(() => terminal.Lines.SkipWhile(l => l != "state True True").Contains("replication False"), "the replication");
            // Counts the orders replicated after reconnecting. If five are resting, the loop sends
            // nothing and the next order must be refused. If none are resting, five more orders
            // are sent first.
            int resting = terminal.Lines.SkipWhile(l => l != "state True True").Count(l => l.StartsWith("replicated"));
            for (int i = resting; i < 5; i++) Assert.True(layer.SendOrder(OrderAction.Buy, 2990 - i, 1, OrderFlags.None));
            Assert.False(layer.SendOrder(OrderAction.Buy, 2980, 1, OrderFlags.None));
            dispatcher.Stop();
        }
    }

    [Fact]
    public void HistoryFromTheServersTrades()
    {
        // Timeframes convert both ways. A frame start floors the time, so 10:17:42 with 5-minute
        // frames gives 10:15:00.
        Assert.Equal(TimeSpan.FromMinutes(5), XDDispatcherSlot.ConvertTimeframe(TimeFrame.Minute5));
        Assert.Equal(TimeFrame.Hour1, XDDispatcherSlot.ConvertTimeframe(TimeSpan.FromHours(1)));
        Assert.Equal(new DateTime(2026, 1, 1, 10, 15, 0), XDDispatcherSlot.GetTimeframeStart(new DateTime(2026, 1, 1, 10, 17, 42), TimeSpan.FromMinutes(5)));
        var (dispatcher, terminal) = Load();
        var (alice, _) = Cross(dispatcher, terminal);
        // The traded price is field 4 of the first trade line.
        double price = double.Parse(terminal.Lines.First(l => l.StartsWith("trade")).Split(' ')[4]);
        // With a single trade of 0.5 in range, the one-minute candle has open, high, low and close
        // at that price and a volume of 0.5.
        Assert.True(alice.RequestCandles(terminal, CandleTimeframe.M1, DateTime.UtcNow.AddSeconds(-20), null));
        terminal.Wait($"candles {price}/{price}/{price}/{price}/0.5");
        Assert.True(alice.RequestClusters(terminal, CandleTimeframe.H1, DateTime.UtcNow.AddSeconds(-20), DateTime.UtcNow.AddSeconds(20)));
        terminal.Wait($"clusters {price}:0.5");
        // A fifteen-minute request with neither start nor end set is expected to return false.
        Assert.False(alice.RequestCandles(terminal, CandleTimeframe.M15, null, null));
        dispatcher.Stop();
    }

    [Fact]
    public void SettingsSavedLoadedAndReset()
    {
        string folder = SettingsCenter.Folder;
        // A separate settings folder isolates the saved file, and the finally block restores the
        // fixture's folder.
        SettingsCenter.Folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var (dispatcher, _) = Load();
            IDispatcherSlot slot = dispatcher.GetSlot(2);
            (slot.Account, slot.Password, slot.SavePassword, slot.AutoConnect, slot.PublicServerInfo) = ("bob", "bob-pw", true, true, dispatcher.PublicServersInfo[2]);
            dispatcher.GetSlot(0).Account = "carol";
            dispatcher.GetSlot(0).Password = "carol-pw";
            (dispatcher.ConnectionControlTimeout, dispatcher.IsConnectAnalogServers) = (4000, true);
            SettingsCenter.SaveAll();
            dispatcher.Stop();
            // Exactly one file named xddispatcher* is written. It holds the login, but no text
            // ending in -pw, so the password is not stored in plain form.
            string file = File.ReadAllText(Directory.GetFiles(SettingsCenter.Folder, "xddispatcher*").Single());
            Assert.Contains("bob", file);
            Assert.DoesNotContain("-pw", file);

            (dispatcher, _) = Load();
            slot = dispatcher.GetSlot(2);
            // Only the slot with SavePassword gets its password back. The first slot keeps its
            // login, but its password is null.
            Assert.Equal(("bob", "bob-pw", true, "Asia 1", 4000, true), (slot.Account, slot.Password, slot.AutoConnect, slot.PublicServerInfo.Name, dispatcher.ConnectionControlTimeout, dispatcher.IsConnectAnalogServers));
            Assert.Equal(("carol", null), (dispatcher.GetSlot(0).Account, dispatcher.GetSlot(0).Password));
            // AutoConnect makes the loaded slot connect with no manual call.
            Until(() => slot.IsReady, "the auto-connection");
            // After ResetLoginData and Stop, a new Load finds no login, no password and
            // AutoConnect off.
            dispatcher.ResetLoginData();
            dispatcher.Stop();
            (dispatcher, _) = Load();
            Assert.Equal((null, null, false), (dispatcher.GetSlot(2).Account, dispatcher.GetSlot(2).Password, dispatcher.GetSlot(2).AutoConnect));
            dispatcher.Stop();
        }
        finally
        {
            SettingsCenter.Folder = folder;
        }
    }
}
