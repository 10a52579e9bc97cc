using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using XDealingServerDispatcher.Properties;
using Ionic.Zlib;
using XProtocol;
using XProtocol.Stream;
using ICore;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using QUATALOR.Client.History;
using pb.services;
using BinaryReader = XProtocol.Stream.BinaryReader;
using BinaryWriter = XProtocol.Stream.BinaryWriter;

namespace XDealingServerDispatcher
{
    public partial class XDDispatcherSlot : IDispatcherSlot, IOutput
    {
        private TcpClient tcpClient;
        private NetworkStream networkStream;
        private Stream connectionStream;
        private Stream sendStream;
        private Stream receiveStream;
        private Stream authStream;
        private Stream contractsStream;
        private Stream layersStream;
        private Stream ordersStream;
        private Stream tradesStream;
        private Stream quotesStream;
        private Stream portfolioStream;
        private Stream replicationStream;
        private BinaryWriter contractsWriter;
        private BinaryWriter authWriter;
        private BinaryWriter layersWriter;
        private BinaryWriter ordersWriter;
        private BinaryWriter tradesWriter;
        private BinaryWriter quotesWriter;
        private BinaryWriter portfolioWriter;
        private BinaryWriter replicationWriter;
        private BinaryWriter pingWriter;
        private BinaryWriter settingsWriter;
        private BinaryWriter historyWriter;
        private BinaryWriter commandWriter;
        /// <summary>
        /// Unix epoch pinned to UTC. Converting server timestamps from it yields UTC times, so any
        /// local-time display needs its own conversion.
        /// </summary>
        private static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Lock object for slot state. It is kept apart from contractsLock, layersLock, eventsLock
        /// and sendLock, so holding one of them does not block the others.
        /// </summary>
        private object syncLock = new object();
        private bool isAuthorized = false;
        private bool isPingPending;
        private System.Timers.Timer connectionTimer;
        private readonly ServerTimeHelper serverTimeHelper;
        private bool isConnecting = false;
        private Thread receiveThread;
        private TimeSpan pingInterval;
        /// <summary>
        /// Starts unsignalled (false), so anything waiting on it blocks until it is explicitly set.
        /// </summary>
        private ManualResetEvent connectedEvent = new ManualResetEvent(false);
        private XDDispatcher dispatcher;
        private string login;
        private string password;
        private bool isConnectRequested;
        private bool isReconnecting;
        private bool isContractsLoaded;
        private bool isReplicationDone;
        private bool isSubAccountsLoaded;
        private TimeSpan reconnectDelay;
        private ContractsTable contractsTable;
        private bool isDispatcherReady;
        /// <summary>
        /// Guards contractsTable and the contract-loading flags.
        /// </summary>
        private object contractsLock = new object();
        private bool isServerTimeSynced;
        private bool isStockReceived;
        private FinDataUpdateType finDataUpdateType;
        private List<XDLayer> layers;
        /// <summary>
        /// Guards the layers list. Adding and removing layers should take this lock, not syncLock.
        /// </summary>
        private object layersLock = new object();
        private List<IDispatcherSlotEventsReceiver> eventsReceivers;
        /// <summary>
        /// Guards eventsReceivers, the list of slot-level subscribers.
        /// </summary>
        private object eventsLock = new object();
        private ServerInfoDel serverInfoHandler;
        private bool isServerInfoUpdated;
        private bool isCandlesRequested;
        /// <summary>
        /// Readonly reference: the list can be refilled but never replaced, so
        /// AvailableCandlesTimeframes can wrap it as read-only.
        /// </summary>
        private readonly List<CandleTimeframe> availableTimeframes;
        private bool isPortfolioReset;
        private Action<IDispatcherSlot, bool> resetPortfolioHandler;
        private string subAccount;
        /// <summary>
        /// Readonly reference: the list can be refilled but never replaced. It backs
        /// AvailableSubAccounts.
        /// </summary>
        private readonly List<string> subAccounts;
        private readonly string[] wallets;

        private string usedWallet;
        private readonly string[] baseCurrencies;
        private string baseExchangeCurrency;
        private int logLevelIndex;
        private readonly List<string> logLevels;
        private Action<IDispatcherSlot, string> messageHandler;
        private BinaryReader authReader;
        private BinaryReader contractsReader;
        private BinaryReader layersReader;
        private BinaryReader ordersReader;
        private BinaryReader tradesReader;
        private BinaryReader quotesReader;
        private BinaryReader portfolioReader;
        private BinaryReader replicationReader;
        private BinaryReader pingReader;
        private BinaryReader settingsReader;
        private BinaryReader historyReader;
        private BinaryReader commandReader;
        private BinaryReader statusReader;
        private BinaryReader sessionReader;
        private BinaryReader errorReader;
        private BinaryReader heartbeatReader;
        private BinaryReader dataReader;
        private BinaryReader stockReader;
        private BinaryReader tickReader;
        private BinaryReader infoReader;
        private BinaryReader orderReader;
        private BinaryReader miscReader;
        private byte[] receiveBuffer;
        private bool isReceiving;
        /// <summary>
        /// Serializes writes to the outgoing stream. Without it, frames from different threads
        /// could interleave on the wire.
        /// </summary>
        private object sendLock = new object();
        private int retryCount;
        private ContractOrderStock lastStock;
        private TimedEntry[] pendingEntries;
        private Thread workerThread;
        /// <summary>
        /// Thread-safe queue, so producers can enqueue without holding syncLock. The element type
        /// is object, so consumers must type-check each item.
        /// </summary>
        private ConcurrentQueue<object> workQueue = new ConcurrentQueue<object>();

        /// <summary>
        /// Parameters follow the Windows keep-alive tuple: an on/off switch, then the idle time and
        /// the probe interval.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SetKeepAliveValues(Socket Socket, bool On_Off, uint KeepaLiveTime, uint KeepaLiveInterval)
        {
            return 0;
        }
        /// <summary>
        /// The Cyrillic "С" in WasСonnected is part of the identifier. Retyping the name with a
        /// Latin C produces a different member.
        /// </summary>
        public bool WasDisconnectedManually { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } [MethodImpl(MethodImplOptions.NoInlining)] private set { } }
        public bool WasСonnected { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } [MethodImpl(MethodImplOptions.NoInlining)] private set { } }
        public System.Timers.Timer Timer_ConnectionControl { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(System.Timers.Timer); } [MethodImpl(MethodImplOptions.NoInlining)] private set { } }
        public ServerTimeHelper ServerTimeHelper { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(ServerTimeHelper); } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TimeSpan GetDefaultReconnectDelay()
        {
            return default(TimeSpan);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public XDDispatcherSlot(XDDispatcher Dispatcher)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogMessage(string message)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void LogWithSource(string message, string source)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetConnectionState()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CloseConnection()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TcpStreamReader()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectCallback(IAsyncResult ar)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SendAuth()
        {
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnAuth()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnected()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnectionFailed(string reason = null)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleDisconnect()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearContracts()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RequestContracts()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearLayers()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddLayer(XDLayer layer)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveLayer(XDLayer layer)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendOrder(ILayer layer, OrderAction action, double price, decimal amount, OrderFlags flags)
        {
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CancelOrder(ILayer layer, long order_id)
        {
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendStopOrder(ILayer layer, double price, decimal amount, OrderAction direction, StopOrderType type, StopOrderMethod method, int throw_range)
        {
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CancelStopOrder(ILayer Layer, int StopOrderID, StopOrderType Type)
        {
            return true;
        }
        /// <summary>
        /// One of a pair of overloads that convert between TimeFrame and TimeSpan. Callers pick the
        /// overload by argument type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TimeSpan ConvertTimeframe(TimeFrame tf)
        {
            return default(TimeSpan);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TimeFrame ConvertTimeframe(TimeSpan tf)
        {
            return default(TimeFrame);
        }
        /// <summary>
        /// Start of the timeframe bucket that contains from_time, for the given timeframe length.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DateTime GetTimeframeStart(DateTime from_time, TimeSpan tf)
        {
            return default(DateTime);
        }
        /// <summary>
        /// req_id is an out parameter, so it is assigned on every return path, success or not.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RequestCandles(XDLayer sender, CandleTimeframe timeframe, DateTime? start, DateTime? end, HistoryClientManager.IHistoryClient req_receiver, out int req_id)
        {
            req_id = 0;
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RequestClusters(XDLayer sender, CandleTimeframe timeframe, DateTime? start, DateTime? end, HistoryClientManager.IHistoryClient req_receiver, out int req_id)
        {
            req_id = 0;
            return true;
        }
        /// <summary>
        /// Optional flag that defaults to true when the argument is omitted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectAnalog(bool tconnect_fchangeonly = true)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RetryConnection()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectionControlTimeout(object sender, System.Timers.ElapsedEventArgs e)
        {
        }
        public IDispatcher Dispatcher { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(IDispatcher); } }
        public string Text { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string); } }
        public string Account { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string); } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public string UserID { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string); } }
        public string Password { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string); } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public bool SavePassword { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public DateTimeOffset ServerTime { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(DateTimeOffset); } }
        public IServerInfo PublicServerInfo { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(IServerInfo); } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public event ServerInfoDel ServerInfoChanged { [MethodImpl(MethodImplOptions.NoInlining)] add { } [MethodImpl(MethodImplOptions.NoInlining)] remove { } }
        internal XDServerInfoObject ServerInfo { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(XDServerInfoObject); } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public bool AutoConnect { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public bool IsConnected { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }
        public bool IsTryingToConnect { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }
        public bool IsReconnecting { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } [MethodImpl(MethodImplOptions.NoInlining)] internal set { } }
        public bool IsContractsUpdated { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }
        public ContractsTable ContractsTable { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(ContractsTable); } }
        public bool IsReplications { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }
        public bool IsReplicationsDone { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }
        public bool IsReady { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }
        public FinDataUpdateType FinDataUpdateSchema { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(FinDataUpdateType); } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckFeature(DispatcherSlotFeature f)
        {
            return true;
        }
        public bool ViewMarketOnly { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public ReadOnlyCollection<CandleTimeframe> AvailableCandlesTimeframes { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(ReadOnlyCollection<CandleTimeframe>); } }
        public event Action<IDispatcherSlot, bool> ResetPortfolioOnConnectChanged { [MethodImpl(MethodImplOptions.NoInlining)] add { } [MethodImpl(MethodImplOptions.NoInlining)] remove { } }
        public bool ResetPortfolioOnConnect { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public string SubAccount { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string); } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public ReadOnlyCollection<string> AvailableSubAccounts { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(ReadOnlyCollection<string>); } }
        public string[] AvailableWallets { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string[]); } }
        public string UsedWallet { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string); } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public string[] AvailableBaseExchangeCurrencies { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string[]); } }
        public string BaseExchangeCurrency { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string); } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public bool IsPureExchangeMode { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }
        public string LogLevel { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string); } [MethodImpl(MethodImplOptions.NoInlining)] set { } }
        public ReadOnlyCollection<string> AvailableLogLevels { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(ReadOnlyCollection<string>); } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ChangePassword(string curr_pass, string new_pass)
        {
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ILayer InvokeLayer(IContractInfo contract)
        {
            return default(ILayer);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDispatcherSlotEventsReceiver(IDispatcherSlotEventsReceiver EventsReceiver)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveDispatcherSlotEventsReceiver(IDispatcherSlotEventsReceiver EventsReceiver)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectManually()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Connect()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisconnectManually()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disconnect()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendToMoneyPool(int Sum)
        {
            return true;
        }
        public event Action<IDispatcherSlot, string> Message { [MethodImpl(MethodImplOptions.NoInlining)] add { } [MethodImpl(MethodImplOptions.NoInlining)] remove { } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyMessage(string message)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string EncodeCredential(string value)
        {
            return default(string);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string DecodeCredential(string value)
        {
            return default(string);
        }
        /// <summary>
        /// Three overloads share one name and differ only in the out type: OrderAction,
        /// TickDirection or TradeAction. amount is passed by ref, so the caller's value can be
        /// changed in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NormalizeOrderAmount(ref decimal amount, out OrderAction action)
        {
            action = default(OrderAction);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NormalizeOrderAmount(ref decimal amount, out TickDirection direction)
        {
            direction = default(TickDirection);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NormalizeOrderAmount(ref decimal amount, out TradeAction action)
        {
            action = default(TradeAction);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double GetContractPriceStep(IContractInfo contract, double price)
        {
            return default(double);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadAuthResponse(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadContractsList(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadLayersList(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadOrdersUpdate(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadTradesUpdate(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadQuotesUpdate(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadPortfolioUpdate(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadReplicationData(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadSettingsData(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadHistoryData(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadCommandResult(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadStatusUpdate(Stream stream)
        {
        }
        /// <summary>
        /// Picks a decoder for a numeric field based on the wire type byte. The returned delegate
        /// is then applied to the BinaryReader.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Func<BinaryReader, double> SelectDoubleReader(byte valueType)
        {
            return default(Func<BinaryReader, double>);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Func<BinaryReader, long> SelectLongReader(byte valueType)
        {
            return default(Func<BinaryReader, long>);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadSessionInfo(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadErrorMessage(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadHeartbeat(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetReaders()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleStateChange(object state)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadStockUpdate(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadTickData(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadInfoUpdate(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadOrderReply(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadMiscData(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadWalletList(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadCurrencyList(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTopProfiters(Stream Stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadSubAccounts(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadLogLevels(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadDisplayData(Stream stream)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadFooter(Stream stream)
        {
        }
        /// <summary>
        /// Part of the IOutput contract, together with MaxOptimalSendSize and Send.
        /// </summary>
        public int HeaderSize { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0; } }
        public int MaxOptimalSendSize { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0; } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Send(byte[] Data, int Offset, int Count)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsServerVisible(XDServerInfoObject server)
        {
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnReceiveCompleted(IAsyncResult result)
        {
        }
    }
}
