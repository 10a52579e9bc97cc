// Stand-in for the trading terminal's SDK (namespace ICore): the interfaces and types that the
// dispatcher plug-in implements or calls, with only the members it uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace ICore
{
    public interface ILog { void Write(string message); }

    public interface IApplication { ILog Log { get; } }

    public interface IModuleEventsReceiver
    {
        void OnModuleStarted(IModule module);
        void OnModuleStopped(IModule module);
    }

    public interface IModule
    {
        bool IsRunning { get; }
        string ModuleName { get; }
        string ModuleID { get; }
        Version Version { get; }
        void AcceptApplication(IApplication app);
        void Start();
        void Stop();
        void AddModuleEventsReceiver(IModuleEventsReceiver EventsReceiver);
        void RemoveModuleEventsReceiver(IModuleEventsReceiver EventsReceiver);
    }

    public interface IServerInfo
    {
        string Name { get; }
        string Group { get; }
        string Address { get; }
        int Port { get; }
    }

    public delegate void ServerInfoDel(IDispatcherSlot slot, IServerInfo info);

    public interface IDispatcher
    {
        int SlotsCount { get; }
        IDispatcherSlot GetSlot(int Index);
        int GetIndexOfSlot(IDispatcherSlot Slot);
        ReadOnlyCollection<IServerInfo> PublicServersInfo { get; }
        event Action<ReadOnlyCollection<IServerInfo>> ServersInfoListChanged;
        int ConnectionControlTimeout { get; set; }
        bool IsConnectionControl { get; set; }
        bool IsConnectAnalogServers { get; set; }
        bool TradingIsBlocked { get; set; }
        int MaxOrdersForSecurity { get; }
        bool IsCryptoDispatcher { get; }
        void AutoConnect();
        void ResetLoginData();
    }

    public interface IDispatcherSlotEventsReceiver
    {
        void OnSlotStateChanged(IDispatcherSlot slot);
        void OnSlotMessage(IDispatcherSlot slot, string message);
    }

    [Flags]
    public enum DispatcherSlotFeature { StopOrders = 1, History = 2, MoneyPool = 4, ChangePassword = 8, SubAccounts = 16 }

    public enum FinDataUpdateType { Snapshot, Incremental }

    public enum CandleTimeframe { M1 = 60, M5 = 300, M15 = 900, H1 = 3600, D1 = 86400 }

    public interface IDispatcherSlot
    {
        IDispatcher Dispatcher { get; }
        string Text { get; }
        string Account { get; set; }
        string UserID { get; }
        string Password { get; set; }
        bool SavePassword { get; set; }
        bool AutoConnect { get; set; }
        DateTimeOffset ServerTime { get; }
        IServerInfo PublicServerInfo { get; set; }
        event ServerInfoDel ServerInfoChanged;
        bool IsConnected { get; }
        bool IsTryingToConnect { get; }
        bool IsReconnecting { get; }
        bool WasDisconnectedManually { get; }
        bool WasСonnected { get; }
        bool IsContractsUpdated { get; }
        ContractsTable ContractsTable { get; }
        bool IsReplications { get; }
        bool IsReplicationsDone { get; }
        bool IsReady { get; }
        FinDataUpdateType FinDataUpdateSchema { get; }
        bool CheckFeature(DispatcherSlotFeature f);
        bool ViewMarketOnly { get; set; }
        ReadOnlyCollection<CandleTimeframe> AvailableCandlesTimeframes { get; }
        event Action<IDispatcherSlot, bool> ResetPortfolioOnConnectChanged;
        bool ResetPortfolioOnConnect { get; set; }
        string SubAccount { get; set; }
        ReadOnlyCollection<string> AvailableSubAccounts { get; }
        string[] AvailableWallets { get; }
        string UsedWallet { get; set; }
        string[] AvailableBaseExchangeCurrencies { get; }
        string BaseExchangeCurrency { get; set; }
        bool IsPureExchangeMode { get; }
        string LogLevel { get; set; }
        ReadOnlyCollection<string> AvailableLogLevels { get; }
        bool ChangePassword(string curr_pass, string new_pass);
        ILayer InvokeLayer(IContractInfo contract);
        void AddDispatcherSlotEventsReceiver(IDispatcherSlotEventsReceiver EventsReceiver);
        void RemoveDispatcherSlotEventsReceiver(IDispatcherSlotEventsReceiver EventsReceiver);
        void ConnectManually();
        void Connect();
        void DisconnectManually();
        void Disconnect();
        bool SendToMoneyPool(int Sum);
        event Action<IDispatcherSlot, string> Message;
        bool SendOrder(ILayer layer, OrderAction action, double price, decimal amount, OrderFlags flags);
        bool CancelOrder(ILayer layer, long order_id);
        bool SendStopOrder(ILayer layer, double price, decimal amount, OrderAction direction, StopOrderType type, StopOrderMethod method, int throw_range);
        bool CancelStopOrder(ILayer Layer, int StopOrderID, StopOrderType Type);
    }

    public interface IContractInfo
    {
        string Name { get; }
        string Description { get; }
        string Currency { get; }
        /// <summary>Pairs of (price from which the step applies, step), ascending by price.</summary>
        KeyValuePair<double, double>[] PriceSteps { get; }
    }

    public class ContractInfo : IContractInfo
    {
        public ContractInfo(string name, string description, string currency, KeyValuePair<double, double>[] steps)
        {
            Name = name; Description = description; Currency = currency; PriceSteps = steps;
        }
        public string Name { get; }
        public string Description { get; }
        public string Currency { get; }
        public KeyValuePair<double, double>[] PriceSteps { get; }
    }

    public class ContractsTable : KeyedCollection<string, IContractInfo>
    {
        protected override string GetKeyForItem(IContractInfo item) => item.Name;
    }

    public enum OrderAction { Buy, Sell }
    public enum TradeAction { Buy, Sell }
    public enum TickDirection { Buy, Sell }
    public enum TickAdditionalInfo { None }
    public enum OrderState { Active, PartiallyFilled, Filled, Cancelled }
    [Flags] public enum OrderFlags { None = 0, ImmediateOrCancel = 1 }
    public enum StopOrderType { StopLoss, TakeProfit }
    public enum StopOrderMethod { Market, Limit }
    public enum StopOrderState { Active, Triggered, Cancelled, Rejected }
    public enum ContractDynamicParameterType { BuyDeposit, SellDeposit, LowerPriceLimit, UpperPriceLimit, OpenPrice, PreviousClosePrice }

    public class OrderOpFailed
    {
        public OrderOpFailed(string reason) { Reason = reason; }
        public string Reason { get; }
    }

    public class ContractOrderStock
    {
        public string Security;
        public double[] BuyPrices;
        public decimal[] BuyAmounts;
        public double[] SellPrices;
        public decimal[] SellAmounts;
    }

    public class TickGraphicData
    {
        public DateTime DateTime;
        public double Price;
        public decimal Amount;
        public TickDirection Direction;
        public TickAdditionalInfo AdditionalInfo;
    }

    [Flags]
    public enum LayerEventsReceiverSubscribtions { None = 0, Stock = 1, Ticks = 2, Orders = 4, Trades = 8, Position = 16, DynamicParams = 32, Replication = 64, History = 128, All = 255 }

    public interface ILayerEventsReceiver
    {
        LayerEventsReceiverSubscribtions Subscriptions { get; }
        void OnStock(ILayer layer, ContractOrderStock stock);
        void OnTick(ILayer layer, TickGraphicData tick);
        void OnDynamicParams(ILayer layer);
        void OnOrderSucceed(ILayer layer, long id, OrderAction direction, decimal amount, double price);
        void OnOrderFailed(ILayer layer, OrderAction direction, decimal amount, double price, OrderOpFailed failed);
        void OnOrderCancelled(ILayer layer, long id, int result);
        void OnOrderCancelFailed(ILayer layer, long id, int result, OrderOpFailed failed);
        void OnOrderStateChanged(ILayer layer, OrderAction action, long id, OrderState state, double price, decimal amount, decimal remain, DateTime time);
        void OnTrade(ILayer layer, long id, long orderId, TradeAction direction, double price, decimal amount, DateTime time);
        void OnPositionUpdate(ILayer layer, decimal amount, double price, decimal variationMargin, decimal commission);
        void OnReplication(ILayer layer, bool begin);
        void OnReplicatedOrder(ILayer layer, OrderAction action, long id, decimal amount, double price);
        void OnStopOrder(ILayer layer, double price, decimal amount, OrderAction direction, StopOrderType type, StopOrderMethod method, int throwRange, int id, StopOrderState state, OrderOpFailed failed);
        void OnCandles(ILayer layer, QUATALOR.Client.History.Candle[] candles);
        void OnClusters(ILayer layer, QUATALOR.Client.History.Cluster[] clusters);
    }

    public interface ILayer
    {
        string Name { get; }
        IDispatcherSlot DispatcherSlot { get; }
        IContractInfo ContractInfo { get; }
        bool IsReplications { get; }
        bool IsReplicationsDone { get; }
        bool IsStockReceived { get; }
        int EventReceiversCount { get; }
        ContractOrderStock LastStock { get; }
        TickGraphicData LastTick { get; }
        void AddLayerEventsReceiver(ILayerEventsReceiver EventsReceiver);
        void RemoveLayerEventsReceiver(ILayerEventsReceiver EventsReceiver);
        void ForceDestroy();
        bool IsDynamicParameterAvailable(ContractDynamicParameterType Parameter);
        double GetDynamicParameterValue(ContractDynamicParameterType Parameter);
        bool SendOrder(OrderAction Direction, double Price, decimal Amount, OrderFlags Flags);
        bool CancelOrder(string ID);
        bool SendStopOrder(double Price, decimal Amount, OrderAction Direction, StopOrderType Type, StopOrderMethod Method, int ThrowRange);
        bool CancelStopOrder(string ID, StopOrderType Type);
        bool RequestCandles(ILayerEventsReceiver receiver, CandleTimeframe timeframe, DateTime? start, DateTime? end);
        bool RequestClusters(ILayerEventsReceiver receiver, CandleTimeframe timeframe, DateTime? start, DateTime? end);
    }

    /// <summary>Keeps the server's clock as an offset from this machine's clock.</summary>
    public class ServerTimeHelper
    {
        private TimeSpan offset;
        public bool IsSynced { get; private set; }
        public void Update(DateTime serverUtc) { offset = serverUtc - DateTime.UtcNow; IsSynced = true; }
        public DateTimeOffset Now => new DateTimeOffset(DateTime.UtcNow + offset);
    }

    [Flags]
    public enum SettingArchiveItemInfoFlags { None = 0, Hidden = 1, AutoLoad = 2, AutoSave = 4 }

    public class SettingArchiveItemInfo
    {
        public SettingArchiveItemInfo(string id) { Id = id; }
        public string Id { get; }
        public string DisplayName { get; set; }
        public int Version { get; set; }
        public SettingArchiveItemInfoFlags Flag { get; set; }
    }

    public class SettingArchiveEventArgs : EventArgs
    {
        public SettingArchiveEventArgs(string folder) { Folder = folder; }
        /// <summary>The archive folder in which each registered item keeps its data.</summary>
        public string Folder { get; }
    }

    /// <summary>The terminal's settings archive: a folder that the terminal names, in which every
    /// registered item loads and saves its own data when the archive is loaded or saved.</summary>
    public static class SettingsCenter
    {
        private static readonly List<SettingArchiveItemInfo> items = new List<SettingArchiveItemInfo>();
        public static string Folder { get; set; } = "settings";
        public static event Action<object, SettingArchiveItemInfo[]> ItemsChanged;
        public static event EventHandler<SettingArchiveEventArgs> Loaded;
        public static event EventHandler<SettingArchiveEventArgs> Saved;

        public static void RegisterItem(SettingArchiveItemInfo item)
        {
            lock (items) items.Add(item);
            ItemsChanged?.Invoke(null, Items);
        }

        public static SettingArchiveItemInfo[] Items { get { lock (items) return items.ToArray(); } }

        public static void LoadAll() => Loaded?.Invoke(null, new SettingArchiveEventArgs(Folder));

        public static void SaveAll()
        {
            Directory.CreateDirectory(Folder);
            Saved?.Invoke(null, new SettingArchiveEventArgs(Folder));
        }
    }
}
