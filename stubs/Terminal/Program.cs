// Stand-in for the trading terminal, the host program that loads the dispatcher plug-in. It
// constructs XDDispatcher as a terminal loads a module, hands it an IApplication, starts it, turns
// typed lines into the calls a terminal makes and prints every event that comes back.
// Options: --address host:port (the address service), --settings folder (the settings archive).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ICore;
using pb.services;
using QUATALOR.Client.History;
using XDealingServerDispatcher;

class Terminal : IApplication, ILog, IModuleEventsReceiver, IDispatcherSlotEventsReceiver, ILayerEventsReceiver
{
    readonly Dictionary<string, ILayer> layers = new Dictionary<string, ILayer>();
    XDDispatcherSlot.XDDispatcher dispatcher;

    public ILog Log => this;
    public LayerEventsReceiverSubscribtions Subscriptions { get; set; } = LayerEventsReceiverSubscribtions.All;

    static void Print(string text) => Console.WriteLine(text);
    public void Write(string message) => Print("log: " + message);
    public void OnModuleStarted(IModule module) => Print($"module started: {module.ModuleName}");
    public void OnModuleStopped(IModule module) => Print($"module stopped: {module.ModuleName}");
    public void OnSlotStateChanged(IDispatcherSlot slot) => Print($"{slot.Text}: connected {slot.IsConnected}, trying {slot.IsTryingToConnect}, ready {slot.IsReady}");
    public void OnSlotMessage(IDispatcherSlot slot, string message) => Print($"{slot.Text}: {message}");

    static string Levels(double[] prices, decimal[] amounts) => string.Join(" ", prices.Select((p, i) => $"{p}x{amounts[i]}"));
    public void OnStock(ILayer layer, ContractOrderStock stock) => Print($"{layer.Name} book: bids {Levels(stock.BuyPrices, stock.BuyAmounts)} | asks {Levels(stock.SellPrices, stock.SellAmounts)}");
    public void OnTick(ILayer layer, TickGraphicData tick) => Print($"{layer.Name} tick: {tick.DateTime:HH:mm:ss} {tick.Direction} {tick.Amount} at {tick.Price}");
    public void OnDynamicParams(ILayer layer) => Print($"{layer.Name} parameters: " + string.Join(", ", Enum.GetValues<ContractDynamicParameterType>().Select(p => $"{p} {layer.GetDynamicParameterValue(p)}")));
    public void OnOrderSucceed(ILayer layer, long id, OrderAction direction, decimal amount, double price) => Print($"{layer.Name} order {id} accepted: {direction} {amount} at {price}");
    public void OnOrderFailed(ILayer layer, OrderAction direction, decimal amount, double price, OrderOpFailed failed) => Print($"{layer.Name} order {direction} {amount} at {price} refused: {failed?.Reason}");
    public void OnOrderCancelled(ILayer layer, long id, int result) => Print($"{layer.Name} order {id} cancelled");
    public void OnOrderCancelFailed(ILayer layer, long id, int result, OrderOpFailed failed) => Print($"{layer.Name} cancel of {id} refused: {failed?.Reason}");
    public void OnOrderStateChanged(ILayer layer, OrderAction action, long id, OrderState state, double price, decimal amount, decimal remain, DateTime time) => Print($"{layer.Name} order {id} {action} {amount} at {price}: {state}, {remain} left");
    public void OnTrade(ILayer layer, long id, long orderId, TradeAction direction, double price, decimal amount, DateTime time) => Print($"{layer.Name} trade {id} of order {orderId}: {direction} {amount} at {price}");
    public void OnPositionUpdate(ILayer layer, decimal amount, double price, decimal variationMargin, decimal commission) => Print($"{layer.Name} position {amount} at {price}, variation margin {variationMargin}");
    public void OnReplication(ILayer layer, bool begin) => Print($"{layer.Name} replication {(begin ? "begins" : "ends")}");
    public void OnReplicatedOrder(ILayer layer, OrderAction action, long id, decimal amount, double price) => Print($"{layer.Name} active order {id}: {action} {amount} at {price}");
    public void OnStopOrder(ILayer layer, double price, decimal amount, OrderAction direction, StopOrderType type, StopOrderMethod method, int throwRange, int id, StopOrderState state, OrderOpFailed failed) =>
        Print($"{layer.Name} stop order {id} {type} {direction} {amount} at {price} ({method}): {state} {failed?.Reason}");
    public void OnCandles(ILayer layer, Candle[] candles) => Print($"{layer.Name} {candles.Length} candles" + string.Concat(candles.Select(c => $"\n  {c.Time:u} O {c.Open} H {c.High} L {c.Low} C {c.Close} V {c.Volume}")));
    public void OnClusters(ILayer layer, Cluster[] clusters) => Print($"{layer.Name} {clusters.Length} clusters" + string.Concat(clusters.Select(c => $"\n  {c.Time:u} {c.Price}: {c.Volume}")));

    static void Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--address") AddressClientManager.ServiceAddress = args[i + 1];
            if (args[i] == "--settings") SettingsCenter.Folder = args[i + 1];
        }

        new Terminal().Run();
    }

    void Run()
    {
        dispatcher = new XDDispatcherSlot.XDDispatcher(new byte[0]);
        dispatcher.AcceptApplication(this);
        dispatcher.AddModuleEventsReceiver(this);
        dispatcher.ServersInfoListChanged += list => Print($"{list.Count} servers listed");
        dispatcher.Start();
        Print($"{dispatcher.ModuleName}, id {dispatcher.ModuleID}, version {dispatcher.Version}, {dispatcher.SlotsCount} slots");
        for (int i = 0; i < dispatcher.SlotsCount; i++)
        {
            dispatcher.GetSlot(i).AddDispatcherSlotEventsReceiver(this);
            dispatcher.GetSlot(i).ServerInfoChanged += (slot, info) => Print($"{slot.Text}: server {info?.Name}");
        }

        Show("slots");
        Print("type help for the commands");
        for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
        {
            try
            {
                Do(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is KeyNotFoundException)
            {
                Print("? " + e.Message);
            }
        }

        SettingsCenter.SaveAll();
        dispatcher.Stop();
    }

    const string Help = @"slots | servers | server SLOT N | login SLOT ACCOUNT PASSWORD | savepassword SLOT on|off
autoconnect SLOT on|off | connect SLOT | disconnect SLOT | state SLOT | contracts SLOT | account SLOT
subaccount|wallet|currency|loglevel SLOT VALUE | passwd SLOT OLD NEW | pool SLOT SUM
viewonly SLOT on|off | resetportfolio SLOT on|off | control MILLISECONDS on|off | analog on|off
layer SLOT CONTRACT [EVENT,...] | close CONTRACT | book CONTRACT | params CONTRACT
buy|sell CONTRACT PRICE AMOUNT [ioc] | cancel CONTRACT ID | block | unblock
stop CONTRACT buy|sell PRICE AMOUNT [loss|profit] [market|limit] [RANGE] | unstop CONTRACT ID [loss|profit]
candles|clusters CONTRACT SECONDS [MINUTES-BACK] | save | load | reset | quit";

    IDispatcherSlot Slot(string number) => dispatcher.GetSlot(int.Parse(number) - 1);

    void Do(string[] w)
    {
        if (w.Length == 0) return;
        bool On(int i) => w[i] == "on";
        switch (w[0])
        {
            case "help": Print(Help); break;
            case "slots": case "servers": case "state": case "contracts": case "account": case "book": case "params": Show(w[0], w.Length > 1 ? w[1] : null); break;
            case "server": Slot(w[1]).PublicServerInfo = dispatcher.PublicServersInfo[int.Parse(w[2]) - 1]; break;
            case "login": Slot(w[1]).Account = w[2]; Slot(w[1]).Password = w[3]; break;
            case "savepassword": Slot(w[1]).SavePassword = On(2); break;
            case "autoconnect": Slot(w[1]).AutoConnect = On(2); break;
            case "connect": Slot(w[1]).ConnectManually(); break;
            case "disconnect": Slot(w[1]).DisconnectManually(); break;
            case "subaccount": Slot(w[1]).SubAccount = w[2]; break;
            case "wallet": Slot(w[1]).UsedWallet = w[2]; break;
            case "currency": Slot(w[1]).BaseExchangeCurrency = w[2]; break;
            case "loglevel": Slot(w[1]).LogLevel = w[2]; break;
            case "passwd": Print("sent: " + Slot(w[1]).ChangePassword(w[2], w[3])); break;
            case "pool": Print("sent: " + Slot(w[1]).SendToMoneyPool(int.Parse(w[2]))); break;
            case "viewonly": Slot(w[1]).ViewMarketOnly = On(2); break;
            case "resetportfolio": Slot(w[1]).ResetPortfolioOnConnect = On(2); break;
            case "control": dispatcher.ConnectionControlTimeout = int.Parse(w[1]); dispatcher.IsConnectionControl = On(2); break;
            case "analog": dispatcher.IsConnectAnalogServers = On(1); break;
            case "block": case "unblock": dispatcher.TradingIsBlocked = w[0] == "block"; Print("trading blocked: " + dispatcher.TradingIsBlocked); break;
            case "layer":
                IDispatcherSlot slot = Slot(w[1]);
                ILayer layer = layers[w[2]] = slot.InvokeLayer(slot.ContractsTable[w[2]]);
                Subscriptions = w.Length > 3 ? Enum.Parse<LayerEventsReceiverSubscribtions>(w[3], true) : LayerEventsReceiverSubscribtions.All;
                layer.AddLayerEventsReceiver(this);
                Print($"layer {layer.Name} open, {layer.EventReceiversCount} receivers");
                break;
            case "close": layers[w[1]].RemoveLayerEventsReceiver(this); layers.Remove(w[1]); break;
            case "buy": case "sell":
                Print("sent: " + layers[w[1]].SendOrder(w[0] == "buy" ? OrderAction.Buy : OrderAction.Sell, double.Parse(w[2]), decimal.Parse(w[3]), w.Contains("ioc") ? OrderFlags.ImmediateOrCancel : OrderFlags.None));
                break;
            case "cancel": Print("sent: " + layers[w[1]].CancelOrder(w[2])); break;
            case "stop":
                Print("sent: " + layers[w[1]].SendStopOrder(double.Parse(w[3]), decimal.Parse(w[4]), w[2] == "buy" ? OrderAction.Buy : OrderAction.Sell,
                    w.Contains("profit") ? StopOrderType.TakeProfit : StopOrderType.StopLoss, w.Contains("limit") ? StopOrderMethod.Limit : StopOrderMethod.Market,
                    int.TryParse(w[^1], out int range) && w.Length > 5 ? range : 0));
                break;
            case "unstop": Print("sent: " + layers[w[1]].CancelStopOrder(w[2], w.Contains("profit") ? StopOrderType.TakeProfit : StopOrderType.StopLoss)); break;
            case "candles": case "clusters":
                DateTime? start = w.Length > 3 ? DateTime.UtcNow.AddMinutes(-int.Parse(w[3])) : null;
                var timeframe = (CandleTimeframe)int.Parse(w[2]);
                Print("sent: " + (w[0] == "candles" ? layers[w[1]].RequestCandles(this, timeframe, start, null) : layers[w[1]].RequestClusters(this, timeframe, start, null)));
                break;
            case "save": SettingsCenter.SaveAll(); break;
            case "load": SettingsCenter.LoadAll(); Show("slots"); break;
            case "reset": dispatcher.ResetLoginData(); Show("slots"); break;
            default: Print("? type help"); break;
        }
    }

    void Show(string what, string arg = null)
    {
        switch (what)
        {
            case "slots":
                for (int i = 0; i < dispatcher.SlotsCount; i++)
                {
                    IDispatcherSlot s = dispatcher.GetSlot(i);
                    Print($"slot {i + 1} (index {dispatcher.GetIndexOfSlot(s)}): {s.Text}, server {s.PublicServerInfo?.Name ?? "none"}, save password {s.SavePassword}, auto-connect {s.AutoConnect}, connected {s.IsConnected}");
                }

                Print($"connection control {dispatcher.IsConnectionControl} every {dispatcher.ConnectionControlTimeout} ms, analog servers {dispatcher.IsConnectAnalogServers}, trading blocked {dispatcher.TradingIsBlocked}, max orders {dispatcher.MaxOrdersForSecurity}");
                break;
            case "servers":
                int n = 0;
                foreach (IServerInfo info in dispatcher.PublicServersInfo) Print($"{++n}: {info.Name}, group {info.Group}, {info.Address}:{info.Port}");
                break;
            case "state":
                IDispatcherSlot slot = Slot(arg);
                Print($"{slot.Text}: connected {slot.IsConnected}, trying {slot.IsTryingToConnect}, reconnecting {slot.IsReconnecting}, ready {slot.IsReady}, was connected {slot.WasСonnected}, " +
                      $"disconnected manually {slot.WasDisconnectedManually}, replications done {slot.IsReplicationsDone}, server time {slot.ServerTime:u}, user {slot.UserID}");
                break;
            case "contracts":
                foreach (IContractInfo c in Slot(arg).ContractsTable) Print($"{c.Name}: {c.Description}, {c.Currency}, steps {string.Join(" ", c.PriceSteps.Select(p => $"from {p.Key}: {p.Value}"))}");
                break;
            case "account":
                IDispatcherSlot a = Slot(arg);
                Print($"sub-accounts {string.Join(",", a.AvailableSubAccounts)} (using {a.SubAccount}); wallets {string.Join(",", a.AvailableWallets)} (using {a.UsedWallet}); " +
                      $"currencies {string.Join(",", a.AvailableBaseExchangeCurrencies)} (using {a.BaseExchangeCurrency}); log levels {string.Join(",", a.AvailableLogLevels)} (using {a.LogLevel}); " +
                      $"pure exchange {a.IsPureExchangeMode}; stop orders {a.CheckFeature(DispatcherSlotFeature.StopOrders)}; timeframes {string.Join(",", a.AvailableCandlesTimeframes)}");
                break;
            case "book":
                ContractOrderStock stock = layers[arg].LastStock;
                Print(stock == null ? "no book yet" : $"{arg} book: bids {Levels(stock.BuyPrices, stock.BuyAmounts)} | asks {Levels(stock.SellPrices, stock.SellAmounts)}; last tick {layers[arg].LastTick?.Price}");
                break;
            case "params":
                OnDynamicParams(layers[arg]);
                break;
        }
    }
}
