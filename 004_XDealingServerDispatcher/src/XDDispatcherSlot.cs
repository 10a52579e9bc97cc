/*
 * Runs one connection to a dealing server and turns its frames into events for the slot's layers.
 * Connect opens TCP asynchronously; ConnectCallback sets keep-alive, arms the receive loop and
 * sends the login. A successful login reply starts the ping timer and requests contracts, and the
 * contract list marks the slot ready and sends the names of its layers. OnReceiveCompleted reads
 * one frame at a time, hands the payload to the reader for its FrameKind and re-arms. Outgoing
 * frames go through SendFrame under sendLock; trades and positions reach layers through a worker
 * queue, and books and ticks through each layer's queues. A lost or failed connection is retried
 * after a delay, possibly on another server of the same group.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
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
        /// <summary>
        /// The current connection attempt or connection. While it is set, Connect does nothing, and
        /// ConnectCallback closes any client that is no longer this one.
        /// </summary>
        private TcpClient tcpClient;
        private NetworkStream networkStream;
        /// <summary>
        /// Stream that frames are read from and written to; it is null when disconnected, which
        /// SendFrame checks before writing.
        /// </summary>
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
        private static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Serializes Connect, so two callers cannot both create a client.
        /// </summary>
        private object syncLock = new object();
        private bool isAuthorized = false;
        /// <summary>
        /// Set when a ping is sent and cleared by a heartbeat; if it is still set at the next timer
        /// tick, the connection is dropped.
        /// </summary>
        private bool isPingPending;
        private System.Timers.Timer connectionTimer;
        private readonly ServerTimeHelper serverTimeHelper;
        private bool isConnecting = false;
        private Thread receiveThread;
        private TimeSpan pingInterval;
        /// <summary>
        /// Set at authorization and reset when the connection state is reset.
        /// </summary>
        private ManualResetEvent connectedEvent = new ManualResetEvent(false);
        private XDDispatcher dispatcher;
        private string login;
        private string password;
        /// <summary>
        /// True from Connect until Disconnect or a refused login; failure handling retries only
        /// while it is set.
        /// </summary>
        private bool isConnectRequested;
        private bool isReconnecting;
        private bool isContractsLoaded;
        private bool isReplicationDone;
        private bool isSubAccountsLoaded;
        /// <summary>
        /// Delay before each automatic reconnection, 2 seconds.
        /// </summary>
        private TimeSpan reconnectDelay;
        private ContractsTable contractsTable;
        private bool isDispatcherReady;
        private object contractsLock = new object();
        private bool isServerTimeSynced;
        private bool isStockReceived;
        private FinDataUpdateType finDataUpdateType;
        /// <summary>
        /// Open layers, guarded by layersLock; frames find their layer here by contract name.
        /// </summary>
        private List<XDLayer> layers;
        private object layersLock = new object();
        private List<IDispatcherSlotEventsReceiver> eventsReceivers;
        private object eventsLock = new object();
        private ServerInfoDel serverInfoHandler;
        private bool isServerInfoUpdated;
        private bool isCandlesRequested;
        private readonly List<CandleTimeframe> availableTimeframes;
        private bool isPortfolioReset;
        private Action<IDispatcherSlot, bool> resetPortfolioHandler;
        private string subAccount;
        private readonly List<string> subAccounts;
        private string[] wallets = new string[0];

        private string usedWallet;
        private string[] baseCurrencies = new string[0];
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
        /// <summary>
        /// Holds one frame header, sized Frame.HeaderSize and reused for every frame.
        /// </summary>
        private byte[] receiveBuffer;
        private bool isReceiving;
        /// <summary>
        /// Held while writing a frame and while closing the connection.
        /// </summary>
        private object sendLock = new object();
        /// <summary>
        /// Counts failed attempts since the last authorization or manual connect.
        /// OnConnectionFailed compares it with the server count to choose between another server
        /// and a delayed retry.
        /// </summary>
        private int retryCount;
        private ContractOrderStock lastStock;
        private TimedEntry[] pendingEntries;
        private Thread workerThread;
        /// <summary>
        /// Trades and position updates waiting for the worker thread.
        /// </summary>
        private ConcurrentQueue<object> workQueue = new ConcurrentQueue<object>();

        private XDServerInfoObject serverInfo;
        private string userId;
        private string newPassword;
        private bool savePassword;
        private bool autoConnect;
        private bool viewMarketOnly;
        private bool isPureExchange;
        private DispatcherSlotFeature features;
        /// <summary>
        /// Local order index shared by SendOrder and replication, incremented atomically so keys in
        /// pendingOrders do not collide.
        /// </summary>
        private int lastOrderIndex;
        /// <summary>
        /// Source of history request ids, incremented atomically per request.
        /// </summary>
        private int lastRequestId;
        /// <summary>
        /// Maps a history request id to its client, from the send until the answer arrives; the
        /// dictionary is its own lock.
        /// </summary>
        private readonly Dictionary<int, HistoryClientManager.IHistoryClient> historyRequests = new Dictionary<int, HistoryClientManager.IHistoryClient>();
        /// <summary>
        /// Set by the dispatcher when it attaches the slot; told of every state change.
        /// </summary>
        internal Action<XDDispatcherSlot, int> stateChanged;

        /// <summary>
        /// States reported through HandleStateChange, in the order a connection passes through
        /// them. The dispatcher receives them as int, from 0 for Disconnected to 4 for Ready.
        /// </summary>
        private enum SlotState
        {
            Disconnected,
            Connecting,
            Connected,
            Authorized,
            Ready
        }

        /// <summary>
        /// Times are given in milliseconds and set in whole seconds, at least 1: 30000 and 5000
        /// become 30 and 5 seconds, and 500 becomes 1. The times are not set when keep-alive is
        /// switched off, and the result is always 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SetKeepAliveValues(Socket Socket, bool On_Off, uint KeepaLiveTime, uint KeepaLiveInterval)
        {
            // Set through socket options, which every OS takes, rather than the Windows IOControl tuple.
            Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, On_Off);
            if (On_Off)
            {
                Socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, (int)Math.Max(1, KeepaLiveTime / 1000));
                Socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, (int)Math.Max(1, KeepaLiveInterval / 1000));
            }

            return 0;
        }
        /// <summary>
        /// Set by DisconnectManually and cleared by ConnectManually. While it is set, Connect,
        /// failure handling and scheduled retries do nothing.
        /// </summary>
        public bool WasDisconnectedManually { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
        /// <summary>
        /// Set at each authorization and not cleared in this class.
        /// </summary>
        public bool WasСonnected { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
        public System.Timers.Timer Timer_ConnectionControl { [MethodImpl(MethodImplOptions.NoInlining)] get { return connectionTimer; } [MethodImpl(MethodImplOptions.NoInlining)] private set { connectionTimer = value; } }
        public ServerTimeHelper ServerTimeHelper { [MethodImpl(MethodImplOptions.NoInlining)] get { return serverTimeHelper; } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TimeSpan GetDefaultReconnectDelay()
        {
            return TimeSpan.FromSeconds(2);
        }
        /// <summary>
        /// Builds the frame writers, each bound to this slot as its output and to one frame kind,
        /// so their frames reach Send. The connection timer repeats and is started only at
        /// authorization. The worker thread loops for the life of the process as a background
        /// thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public XDDispatcherSlot(XDDispatcher Dispatcher)
        {
            dispatcher = Dispatcher;
            serverTimeHelper = new ServerTimeHelper();
            reconnectDelay = GetDefaultReconnectDelay();
            contractsTable = new ContractsTable();
            layers = new List<XDLayer>();
            eventsReceivers = new List<IDispatcherSlotEventsReceiver>();
            availableTimeframes = new List<CandleTimeframe>();
            subAccounts = new List<string>();
            logLevels = new List<string>();
            receiveBuffer = new byte[Frame.HeaderSize];
            authWriter = new BinaryWriter(this, FrameKind.Auth);
            pingWriter = new BinaryWriter(this, FrameKind.Ping);
            contractsWriter = new BinaryWriter(this, FrameKind.Contracts);
            layersWriter = new BinaryWriter(this, FrameKind.Layers);
            ordersWriter = new BinaryWriter(this, FrameKind.Order);
            settingsWriter = new BinaryWriter(this, FrameKind.Settings);
            historyWriter = new BinaryWriter(this, FrameKind.History);
            commandWriter = new BinaryWriter(this, FrameKind.Command);
            Timer_ConnectionControl = new System.Timers.Timer { AutoReset = true };
            connectionTimer.Elapsed += ConnectionControlTimeout;
            // Trades and position updates reach the layers on this thread, in the order they came.
            workerThread = new Thread(() =>
            {
                while (true)
                {
                    while (workQueue.TryDequeue(out object item))
                    {
                        // A failure in one layer's handler is logged, and the next item is still
                        // processed.
                        try
                        {
                            if (item is OnTradeData trade)
                            {
                                trade.Layer.OnTrade(trade.ID, trade.OrderID, trade.Action, trade.Price, trade.Amount, trade.DateTime);
                            }
                            else if (item is OnPositionUpdateData position)
                            {
                                position.Layer.OnPositionUpdate(position.Amount, position.Price, position.VarMargin, position.Commission);
                            }
                        }
                        catch (Exception e)
                        {
                            LogMessage(e.Message);
                        }
                    }

                    lock (workQueue)
                    {
                        if (workQueue.IsEmpty)
                        {
                            // Emptiness is checked under the lock EnqueueWork pulses under, so a
                            // new item is not missed; the 500 ms timeout only adds a periodic
                            // re-check.
                            Monitor.Wait(workQueue, 500);
                        }
                    }
                }
            }) { IsBackground = true };
            workerThread.Start();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogMessage(string message)
        {
            LogWithSource(message, Text);
        }
        /// <summary>
        /// Lines read "[source] message"; nothing is written before the dispatcher has a log.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void LogWithSource(string message, string source)
        {
            dispatcher.GetLog()?.Write("[" + source + "] " + message);
        }
        /// <summary>
        /// Returns the slot to its pre-login state without touching the socket. Unconfirmed sends
        /// with orderId 0 are dropped from each layer, since their replies will not come on a new
        /// connection. Confirmed orders stay counted until the next replication replaces them. The
        /// ping timer stops here and starts again only in OnAuth.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetConnectionState()
        {
            isAuthorized = false;
            isConnecting = false;
            isPingPending = false;
            isReplicationDone = false;
            isContractsLoaded = false;
            connectedEvent.Reset();
            connectionTimer.Stop();
            ResetReaders();
            lock (layersLock)
            {
                foreach (XDLayer layer in layers)
                {
                    DropPendingOrders(layer, false);
                }
            }
        }
        /// <summary>
        /// Drops a layer's orders that the server has confirmed, or else its sends still awaiting their reply.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DropPendingOrders(XDLayer layer, bool confirmed)
        {
            lock (layer.pendingOrders)
            {
                // With confirmed false, entries with orderId 0 go and confirmed ones stay; with
                // true, the reverse. Matches are copied with ToList first, because the dictionary
                // cannot change while it is enumerated.
                foreach (PendingOrderInfo order in layer.pendingOrders.Values.Where(o => (o.orderId != 0) == confirmed).ToList())
                {
                    layer.pendingOrders.Remove(order.orderIndex);
                }
            }
        }
        /// <summary>
        /// Closing under sendLock lets a frame being written finish first, and later SendFrame
        /// calls then see a null stream. Clearing tcpClient lets Connect start again.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CloseConnection()
        {
            lock (sendLock)
            {
                tcpClient?.Close();
                tcpClient = null;
                networkStream = null;
                connectionStream = null;
            }
        }
        /// <summary>
        /// Arms one asynchronous read of up to a header's bytes. The stream is passed as state, so
        /// the completion can tell whether it still belongs to the current connection. With no
        /// stream nothing is armed, and a failure to start the read counts as a lost connection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TcpStreamReader()
        {
            Stream stream = connectionStream;
            try
            {
                stream?.BeginRead(receiveBuffer, 0, Frame.HeaderSize, OnReceiveCompleted, stream);
            }
            catch (Exception)
            {
                HandleDisconnect();
            }
        }
        /// <summary>
        /// Runs when the asynchronous connect ends. If Disconnect or a newer Connect replaced
        /// tcpClient meanwhile, this client is stale: its failure is ignored and its success
        /// closed. Otherwise keep-alive is set to 30 s idle and 5 s between probes, and the network
        /// stream becomes the frame stream.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectCallback(IAsyncResult ar)
        {
            TcpClient client = (TcpClient)ar.AsyncState;
            try
            {
                client.EndConnect(ar);
            }
            catch (Exception e)
            {
                if (client == tcpClient)
                {
                    OnConnectionFailed(e.Message);
                }

                return;
            }

            if (client != tcpClient)
            {
                client.Close();
                return;
            }

            SetKeepAliveValues(client.Client, true, 30000, 5000);
            networkStream = client.GetStream();
            connectionStream = networkStream;
            OnConnected();
        }
        /// <summary>
        /// Sends login and password as two strings, with null sent as empty; ReadAuthResponse reads
        /// the reply.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SendAuth()
        {
            return SendFrame(authWriter, w =>
            {
                w.Write(login ?? "");
                w.Write(password ?? "");
            });
        }
        /// <summary>
        /// Completes a login: connecting and reconnecting flags and the retry count are reset, the
        /// ping timer starts with the dispatcher's period, and receivers hear the Authorized state.
        /// The optional portfolio reset is sent before the contracts request, so it precedes that
        /// request on the wire.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnAuth()
        {
            isAuthorized = true;
            isConnecting = false;
            IsReconnecting = false;
            retryCount = 0;
            WasСonnected = true;
            connectedEvent.Set();
            connectionTimer.Interval = dispatcher.ConnectionControlTimeout;
            connectionTimer.Start();
            NotifyMessage("authorized as " + userId);
            HandleStateChange(SlotState.Authorized);
            if (ResetPortfolioOnConnect)
            {
                SendCommand("reset", "", "");
            }

            RequestContracts();
        }
        /// <summary>
        /// The receive loop is armed before the login is sent, so a read is already pending when
        /// the reply comes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnected()
        {
            HandleStateChange(SlotState.Connected);
            TcpStreamReader();
            SendAuth();
        }
        /// <summary>
        /// Cleans up and reports, then tries again only while a connection is wanted and was not
        /// stopped by hand. With analog servers allowed, retryCount is compared before it is
        /// incremented. With 3 known servers, failures 1 to 3 move to the next server of the group.
        /// From the fourth on, the same server is retried after the delay until an authorization or
        /// ConnectManually resets the count.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnectionFailed(string reason = null)
        {
            NotifyMessage("connection failed" + (reason == null ? "" : ": " + reason));
            CloseConnection();
            ResetConnectionState();
            HandleStateChange(SlotState.Disconnected);
            if (!isConnectRequested || WasDisconnectedManually)
            {
                return;
            }

            if (dispatcher.IsConnectAnalogServers && retryCount++ < dispatcher.GetServersList().Count)
            {
                ConnectAnalog();
            }
            else
            {
                RetryConnection();
            }
        }
        /// <summary>
        /// Called from the receive loop and the ping check. The retry is scheduled before the state
        /// event, so a handler reading IsTryingToConnect sees true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleDisconnect()
        {
            // A connection closed on purpose is not lost.
            if (!isConnectRequested || tcpClient == null)
            {
                return;
            }

            CloseConnection();
            ResetConnectionState();
            RetryConnection();
            NotifyMessage("connection lost");
            HandleStateChange(SlotState.Disconnected);
        }
        /// <summary>
        /// Empties the table and marks contracts not loaded, under contractsLock.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearContracts()
        {
            lock (contractsLock)
            {
                contractsTable.Clear();
                isContractsLoaded = false;
            }
        }
        /// <summary>
        /// The request has an empty body; the answer comes as a ContractsList frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RequestContracts()
        {
            SendFrame(contractsWriter, w => { });
        }
        /// <summary>
        /// Destroys layers from a copy, because each ForceDestroy raises Destroyed, whose
        /// RemoveLayer handler changes the list under layersLock. ForceDestroy skips a layer
        /// already destroyed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearLayers()
        {
            XDLayer[] all;
            lock (layersLock)
            {
                all = layers.ToArray();
            }

            foreach (XDLayer layer in all)
            {
                layer.ForceDestroy();
            }
        }
        /// <summary>
        /// Sends the full name list after adding, so the server gets the new layer. When not
        /// connected the send is dropped, and ReadContractsList sends the list again after the next
        /// login.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddLayer(XDLayer layer)
        {
            lock (layersLock)
            {
                layers.Add(layer);
            }

            layer.Destroyed += RemoveLayer;
            SendLayersList();
        }
        /// <summary>
        /// Destroyed handler of each layer; it sends the shortened list so the server stops sending
        /// data for the removed contract.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveLayer(XDLayer layer)
        {
            lock (layersLock)
            {
                layers.Remove(layer);
            }

            SendLayersList();
        }
        /// <summary>
        /// The price is snapped to the contract's step. With step 0.5, 100.3 is 200.6 steps,
        /// rounded to 201, giving 100.5; 100.25 is 200.5 steps, which Math.Round takes to the even
        /// 200, giving 100.0. The outer rounding to 10 places trims binary error from the
        /// multiplication. A step of 0 leaves the price as given. An index is taken even for
        /// refused orders.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendOrder(ILayer layer, OrderAction action, double price, decimal amount, OrderFlags flags)
        {
            if (!(layer is XDLayer target))
            {
                return false;
            }

            double step = GetContractPriceStep(target.ContractInfo, price);
            price = step > 0 ? Math.Round(Math.Round(price / step) * step, 10) : price;
            int index = Interlocked.Increment(ref lastOrderIndex);
            // Refusals are checked in this order: trading blocked, view-only, not ready, then the
            // pending limit, which counts unconfirmed sends too. With the default limit of 10, an
            // eleventh pending order is refused.
            string refusal = dispatcher.TradingIsBlocked ? "trading is blocked" : ViewMarketOnly ? "view market only" : !IsReady ? "not connected"
                : target.pendingOrders.Count >= dispatcher.MaxOrdersForSecurity ? "too many orders for " + target.Name : null;
            // The entry is stored before sending, because the reply may be handled on the receive
            // thread before SendOrderFrame returns; a failed send removes it again.
            if (refusal == null)
            {
                lock (target.pendingOrders)
                {
                    target.pendingOrders[index] = new PendingOrderInfo(index, 0, action, amount, amount, price);
                }

                if (SendOrderFrame(1, index, target.Name, w => { w.Write((byte)action); w.Write(price); w.Write(amount); w.Write((int)flags); }))
                {
                    return true;
                }

                lock (target.pendingOrders)
                {
                    target.pendingOrders.Remove(index);
                }

                refusal = "not sent";
            }

            // A local refusal or failed send is reported to the layer as a failed order, on the
            // caller's thread.
            target.OnOrderSucceedFailed(action, amount, price, new OrderOpFailed(refusal));
            return false;
        }
        /// <summary>
        /// Operation 2 with index 0 and no local checks; the result arrives as an OrderReply of
        /// operation 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CancelOrder(ILayer layer, long order_id)
        {
            return SendOrderFrame(2, 0, layer.Name, w => w.Write(order_id));
        }
        /// <summary>
        /// Needs the StopOrders feature from the last session info. A local refusal is reported as
        /// a Rejected stop order with ID 0 and returns false. The message says trading is blocked
        /// only in that case; view-only mode and a missing feature both read as stop orders not
        /// available.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendStopOrder(ILayer layer, double price, decimal amount, OrderAction direction, StopOrderType type, StopOrderMethod method, int throw_range)
        {
            if (!(layer is XDLayer target))
            {
                return false;
            }

            if (dispatcher.TradingIsBlocked || ViewMarketOnly || !CheckFeature(DispatcherSlotFeature.StopOrders))
            {
                target.OnStopOrderReceived(price, amount, direction, type, method, throw_range, 0, StopOrderState.Rejected, new OrderOpFailed(dispatcher.TradingIsBlocked ? "trading is blocked" : "stop orders are not available"));
                return false;
            }

            return SendOrderFrame(3, 0, target.Name, w =>
            {
                w.Write(price);
                w.Write(amount);
                w.Write((byte)direction);
                w.Write((byte)type);
                w.Write((byte)method);
                w.Write(throw_range);
            });
        }
        /// <summary>
        /// The stop order ID goes in the index field of operation 4, followed by the stop order
        /// type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CancelStopOrder(ILayer Layer, int StopOrderID, StopOrderType Type)
        {
            return SendOrderFrame(4, StopOrderID, Layer.Name, w => w.Write((byte)Type));
        }
        /// <summary>
        /// The TimeFrame value is read as a number of minutes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TimeSpan ConvertTimeframe(TimeFrame tf)
        {
            return TimeSpan.FromMinutes((int)tf);
        }
        /// <summary>
        /// Truncates to whole minutes: 90 seconds is 1.5 minutes, cast to 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TimeFrame ConvertTimeframe(TimeSpan tf)
        {
            return (TimeFrame)(int)tf.TotalMinutes;
        }
        /// <summary>
        /// Floors the time to a multiple of the frame counted from tick 0: 10:07:30 with a 5-minute
        /// frame gives 10:05:00. The Kind is kept, and a zero frame throws DivideByZeroException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DateTime GetTimeframeStart(DateTime from_time, TimeSpan tf)
        {
            return new DateTime(from_time.Ticks - from_time.Ticks % tf.Ticks, from_time.Kind);
        }
        /// <summary>
        /// Kind 0 asks for candles and 1 for clusters. req_id stays 0 when the request is refused
        /// before an id is taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RequestCandles(XDLayer sender, CandleTimeframe timeframe, DateTime? start, DateTime? end, HistoryClientManager.IHistoryClient req_receiver, out int req_id)
        {
            req_id = 0;
            return SendHistoryRequest(0, sender, timeframe, start, end, req_receiver, ref req_id);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RequestClusters(XDLayer sender, CandleTimeframe timeframe, DateTime? start, DateTime? end, HistoryClientManager.IHistoryClient req_receiver, out int req_id)
        {
            req_id = 0;
            return SendHistoryRequest(1, sender, timeframe, start, end, req_receiver, ref req_id);
        }
        /// <summary>
        /// Picks the server after the current one among those sharing its GroupCode, wrapping
        /// round. In a group of 3, position 2 goes to 0, and a current server missing from the
        /// group also leads to 0. An empty group falls back to a delayed retry. With the argument
        /// false, the server is changed but no connection is started.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectAnalog(bool tconnect_fchangeonly = true)
        {
            List<XDServerInfoObject> group = dispatcher.GetServersList().FindAll(s => s.GroupCode == ServerInfo?.GroupCode);
            if (group.Count == 0)
            {
                RetryConnection();
                return;
            }

            ServerInfo = group[(group.IndexOf(ServerInfo) + 1) % group.Count];
            LogMessage("trying " + ServerInfo);
            if (tconnect_fchangeonly)
            {
                Connect();
            }
        }
        /// <summary>
        /// Waits reconnectDelay in a thread-pool continuation, then connects only if a retry is
        /// still wanted. Disconnect clears IsReconnecting and isConnectRequested, so a retry
        /// pending after it does nothing, and Connect itself returns if a client already exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RetryConnection()
        {
            IsReconnecting = true;
            System.Threading.Tasks.Task.Delay(reconnectDelay).ContinueWith(t =>
            {
                if (isReconnecting && isConnectRequested && !WasDisconnectedManually)
                {
                    Connect();
                }
            });
        }
        /// <summary>
        /// Timer handler. With a 10000 ms period, a ping sent at t must be answered by a heartbeat
        /// before the tick at t + 10 s, or that tick drops the connection. Nothing happens before
        /// login or while connection control is off.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectionControlTimeout(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!isAuthorized || !dispatcher.IsConnectionControl)
            {
                return;
            }

            // The last ping went unanswered for a whole period: the connection is taken as lost.
            if (isPingPending)
            {
                LogMessage("no answer to ping");
                HandleDisconnect();
                return;
            }

            isPingPending = true;
            SendFrame(pingWriter, w => w.Write(DateTime.UtcNow.Ticks));
        }
        public IDispatcher Dispatcher { [MethodImpl(MethodImplOptions.NoInlining)] get { return dispatcher; } }
        /// <summary>
        /// Reads like "XD slot 2 name@server", with the 1-based slot number; the login and server
        /// parts appear only when set.
        /// </summary>
        public string Text { [MethodImpl(MethodImplOptions.NoInlining)] get { return "XD slot " + (dispatcher.GetIndexOfSlot(this) + 1) + (login == null ? "" : " " + login) + (serverInfo == null ? "" : "@" + serverInfo.Name); } }
        public string Account { [MethodImpl(MethodImplOptions.NoInlining)] get { return login; } [MethodImpl(MethodImplOptions.NoInlining)] set { login = value; } }
        public string UserID { [MethodImpl(MethodImplOptions.NoInlining)] get { return userId; } }
        public string Password { [MethodImpl(MethodImplOptions.NoInlining)] get { return password; } [MethodImpl(MethodImplOptions.NoInlining)] set { password = value; } }
        public bool SavePassword { [MethodImpl(MethodImplOptions.NoInlining)] get { return savePassword; } [MethodImpl(MethodImplOptions.NoInlining)] set { savePassword = value; } }
        public DateTimeOffset ServerTime { [MethodImpl(MethodImplOptions.NoInlining)] get { return serverTimeHelper.Now; } }
        /// <summary>
        /// Accepts null or a server of the dispatcher's current list; any other value is ignored
        /// without an error.
        /// </summary>
        public IServerInfo PublicServerInfo { [MethodImpl(MethodImplOptions.NoInlining)] get { return ServerInfo; } [MethodImpl(MethodImplOptions.NoInlining)] set { if (value == null || IsServerVisible(value as XDServerInfoObject)) ServerInfo = (XDServerInfoObject)value; } }
        public event ServerInfoDel ServerInfoChanged { [MethodImpl(MethodImplOptions.NoInlining)] add { serverInfoHandler += value; } [MethodImpl(MethodImplOptions.NoInlining)] remove { serverInfoHandler -= value; } }
        /// <summary>
        /// Raises ServerInfoChanged on every set, even when the value is unchanged.
        /// </summary>
        internal XDServerInfoObject ServerInfo { [MethodImpl(MethodImplOptions.NoInlining)] get { return serverInfo; } [MethodImpl(MethodImplOptions.NoInlining)] set { serverInfo = value; serverInfoHandler?.Invoke(this, value); } }
        public bool AutoConnect { [MethodImpl(MethodImplOptions.NoInlining)] get { return autoConnect; } [MethodImpl(MethodImplOptions.NoInlining)] set { autoConnect = value; } }
        public bool IsConnected { [MethodImpl(MethodImplOptions.NoInlining)] get { return isAuthorized; } }
        public bool IsTryingToConnect { [MethodImpl(MethodImplOptions.NoInlining)] get { return isConnecting || isReconnecting; } }
        public bool IsReconnecting { [MethodImpl(MethodImplOptions.NoInlining)] get { return isReconnecting; } [MethodImpl(MethodImplOptions.NoInlining)] internal set { isReconnecting = value; } }
        public bool IsContractsUpdated { [MethodImpl(MethodImplOptions.NoInlining)] get { return isContractsLoaded; } }
        public ContractsTable ContractsTable { [MethodImpl(MethodImplOptions.NoInlining)] get { return contractsTable; } }
        /// <summary>
        /// True from authorization until the first replication batch has completed.
        /// </summary>
        public bool IsReplications { [MethodImpl(MethodImplOptions.NoInlining)] get { return isAuthorized && !isReplicationDone; } }
        public bool IsReplicationsDone { [MethodImpl(MethodImplOptions.NoInlining)] get { return isReplicationDone; } }
        /// <summary>
        /// Authorized and holding a contract list, the condition for sending orders and history
        /// requests.
        /// </summary>
        public bool IsReady { [MethodImpl(MethodImplOptions.NoInlining)] get { return isAuthorized && isContractsLoaded; } }
        public FinDataUpdateType FinDataUpdateSchema { [MethodImpl(MethodImplOptions.NoInlining)] get { return finDataUpdateType; } }
        /// <summary>
        /// True only when all bits of f are in features: with features 0b101, f 0b100 is true and
        /// 0b110 false. Features are 0 until the first session info.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckFeature(DispatcherSlotFeature f)
        {
            return (features & f) == f;
        }
        public bool ViewMarketOnly { [MethodImpl(MethodImplOptions.NoInlining)] get { return viewMarketOnly; } [MethodImpl(MethodImplOptions.NoInlining)] set { viewMarketOnly = value; } }
        public ReadOnlyCollection<CandleTimeframe> AvailableCandlesTimeframes { [MethodImpl(MethodImplOptions.NoInlining)] get { return availableTimeframes.AsReadOnly(); } }
        public event Action<IDispatcherSlot, bool> ResetPortfolioOnConnectChanged { [MethodImpl(MethodImplOptions.NoInlining)] add { resetPortfolioHandler += value; } [MethodImpl(MethodImplOptions.NoInlining)] remove { resetPortfolioHandler -= value; } }
        public bool ResetPortfolioOnConnect { [MethodImpl(MethodImplOptions.NoInlining)] get { return isPortfolioReset; } [MethodImpl(MethodImplOptions.NoInlining)] set { isPortfolioReset = value; resetPortfolioHandler?.Invoke(this, value); } }
        /// <summary>
        /// These setters only send the request; the getter changes when the server answers with a
        /// SettingsData frame.
        /// </summary>
        public string SubAccount { [MethodImpl(MethodImplOptions.NoInlining)] get { return subAccount; } [MethodImpl(MethodImplOptions.NoInlining)] set { SendSetting("SubAccount", value); } }
        public ReadOnlyCollection<string> AvailableSubAccounts { [MethodImpl(MethodImplOptions.NoInlining)] get { return subAccounts.AsReadOnly(); } }
        public string[] AvailableWallets { [MethodImpl(MethodImplOptions.NoInlining)] get { return wallets; } }
        public string UsedWallet { [MethodImpl(MethodImplOptions.NoInlining)] get { return usedWallet; } [MethodImpl(MethodImplOptions.NoInlining)] set { SendSetting("Wallet", value); } }
        public string[] AvailableBaseExchangeCurrencies { [MethodImpl(MethodImplOptions.NoInlining)] get { return baseCurrencies; } }
        public string BaseExchangeCurrency { [MethodImpl(MethodImplOptions.NoInlining)] get { return baseExchangeCurrency; } [MethodImpl(MethodImplOptions.NoInlining)] set { SendSetting("Currency", value); } }
        public bool IsPureExchangeMode { [MethodImpl(MethodImplOptions.NoInlining)] get { return isPureExchange; } }
        /// <summary>
        /// The server's level name is stored as its index in the available levels; an index out of
        /// range, such as -1 for a name not listed, reads as null.
        /// </summary>
        public string LogLevel { [MethodImpl(MethodImplOptions.NoInlining)] get { return logLevelIndex >= 0 && logLevelIndex < logLevels.Count ? logLevels[logLevelIndex] : null; } [MethodImpl(MethodImplOptions.NoInlining)] set { SendSetting("LogLevel", value); } }
        public ReadOnlyCollection<string> AvailableLogLevels { [MethodImpl(MethodImplOptions.NoInlining)] get { return logLevels.AsReadOnly(); } }
        /// <summary>
        /// Holds the new password aside; password takes it only when a passwd command result
        /// reports success. Returns false without sending when the feature is missing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ChangePassword(string curr_pass, string new_pass)
        {
            newPassword = new_pass;
            return CheckFeature(DispatcherSlotFeature.ChangePassword) && SendCommand("passwd", curr_pass ?? "", new_pass ?? "");
        }
        /// <summary>
        /// Returns the existing layer for the contract name, or creates, registers and announces a
        /// new one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ILayer InvokeLayer(IContractInfo contract)
        {
            XDLayer layer = FindLayer(contract.Name);
            if (layer == null)
            {
                layer = new XDLayer(this, contract);
                AddLayer(layer);
            }

            return layer;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDispatcherSlotEventsReceiver(IDispatcherSlotEventsReceiver EventsReceiver)
        {
            lock (eventsLock)
            {
                eventsReceivers.Add(EventsReceiver);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveDispatcherSlotEventsReceiver(IDispatcherSlotEventsReceiver EventsReceiver)
        {
            lock (eventsLock)
            {
                eventsReceivers.Remove(EventsReceiver);
            }
        }
        /// <summary>
        /// Clears the manual stop and the retry count, so failure handling starts again with the
        /// analog servers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectManually()
        {
            WasDisconnectedManually = false;
            retryCount = 0;
            Connect();
        }
        /// <summary>
        /// Returns without action when authorized, when a client exists, or after a manual
        /// disconnect; with no server chosen it only reports that. The connect runs asynchronously
        /// and ends in ConnectCallback, and the Connecting state is raised outside syncLock.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Connect()
        {
            lock (syncLock)
            {
                if (isAuthorized || tcpClient != null || WasDisconnectedManually)
                {
                    return;
                }

                if (ServerInfo == null)
                {
                    NotifyMessage("no server chosen");
                    return;
                }

                isConnectRequested = true;
                isConnecting = true;
                tcpClient = new TcpClient();
                tcpClient.BeginConnect(ServerInfo.Address, ServerInfo.Port, ConnectCallback, tcpClient);
            }

            HandleStateChange(SlotState.Connecting);
        }
        /// <summary>
        /// The manual flag blocks automatic reconnection and Connect until ConnectManually.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisconnectManually()
        {
            WasDisconnectedManually = true;
            Disconnect();
        }
        /// <summary>
        /// Clears the connection request first, so this close is not treated as a loss:
        /// HandleDisconnect returns when no connection is requested. The Disconnected state is
        /// reported only if a client existed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disconnect()
        {
            isConnectRequested = false;
            IsReconnecting = false;
            bool wasOpen = tcpClient != null;
            CloseConnection();
            ResetConnectionState();
            if (wasOpen)
            {
                NotifyMessage("disconnected");
                HandleStateChange(SlotState.Disconnected);
            }
        }
        /// <summary>
        /// Returns false without sending when the slot lacks the MoneyPool feature.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendToMoneyPool(int Sum)
        {
            return CheckFeature(DispatcherSlotFeature.MoneyPool) && SendCommand("pool", Sum.ToString(), "");
        }
        public event Action<IDispatcherSlot, string> Message { [MethodImpl(MethodImplOptions.NoInlining)] add { messageHandler += value; } [MethodImpl(MethodImplOptions.NoInlining)] remove { messageHandler -= value; } }
        /// <summary>
        /// Goes to the log, the Message event and each slot receiver, in that order, on the calling
        /// thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyMessage(string message)
        {
            LogMessage(message);
            messageHandler?.Invoke(this, message);
            foreach (IDispatcherSlotEventsReceiver receiver in GetEventsReceivers())
            {
                receiver.OnSlotMessage(this, message);
            }
        }
        /// <summary>
        /// Masks the UTF-8 bytes and Base64-encodes them; null or empty come back unchanged. The
        /// mask key comes from the user and machine names, so a saved password decodes to its text
        /// only for the same account on the same machine.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string EncodeCredential(string value)
        {
            return string.IsNullOrEmpty(value) ? value : Convert.ToBase64String(MaskCredential(Encoding.UTF8.GetBytes(value)));
        }
        /// <summary>
        /// Reverses EncodeCredential: Base64-decodes, then applies the same mask again.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string DecodeCredential(string value)
        {
            return string.IsNullOrEmpty(value) ? value : Encoding.UTF8.GetString(MaskCredential(Convert.FromBase64String(value)));
        }
        /// <summary>
        /// Splits a signed amount into side and size: -5 gives Sell and 5, and 0 counts as Buy.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NormalizeOrderAmount(ref decimal amount, out OrderAction action)
        {
            action = amount < 0 ? OrderAction.Sell : OrderAction.Buy;
            amount = Math.Abs(amount);
        }
        /// <summary>
        /// Same split for ticks: a negative amount is a sell tick.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NormalizeOrderAmount(ref decimal amount, out TickDirection direction)
        {
            direction = amount < 0 ? TickDirection.Sell : TickDirection.Buy;
            amount = Math.Abs(amount);
        }
        /// <summary>
        /// Same split for trades: a negative amount is a sell trade.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NormalizeOrderAmount(ref decimal amount, out TradeAction action)
        {
            action = amount < 0 ? TradeAction.Sell : TradeAction.Buy;
            amount = Math.Abs(amount);
        }
        /// <summary>
        /// Keeps the value of the last level, in enumeration order, whose key is at or below the
        /// price, so levels need to enumerate lowest first. With {0: 0.01, 100: 0.05}, 150 gives
        /// 0.05 and 50 gives 0.01; a price below every key gives 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double GetContractPriceStep(IContractInfo contract, double price)
        {
            double step = 0;
            foreach (KeyValuePair<double, double> level in contract.PriceSteps)
            {
                if (price >= level.Key)
                {
                    step = level.Value;
                }
            }

            return step;
        }
        /// <summary>
        /// Reads success, user id and reason; the user id is stored even on refusal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadAuthResponse(Stream stream)
        {
            BinaryReader reader = authReader = new BinaryReader(stream);
            bool ok = reader.ReadBoolean();
            userId = reader.ReadString();
            string reason = reader.ReadString();
            if (ok)
            {
                OnAuth();
                return;
            }

            // A refusal is final: no retry and no other server with the same login data.
            isConnectRequested = false;
            OnConnectionFailed(reason);
        }
        /// <summary>
        /// Replaces the table. The frame holds a count, then for each contract its name,
        /// description, currency and price steps; each step's key and value carries a form byte
        /// read through SelectDoubleReader. ClearContracts re-enters contractsLock. If a read
        /// throws, the table stays partly filled with isContractsLoaded false, so the slot is not
        /// ready. On success the slot becomes Ready and sends its layer names again.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadContractsList(Stream stream)
        {
            BinaryReader reader = contractsReader = new BinaryReader(stream);
            lock (contractsLock)
            {
                ClearContracts();
                for (int i = reader.ReadInt32(); i > 0; i--)
                {
                    string name = reader.ReadString(), description = reader.ReadString(), currency = reader.ReadString();
                    var steps = new KeyValuePair<double, double>[reader.ReadInt32()];
                    for (int j = 0; j < steps.Length; j++)
                    {
                        steps[j] = new KeyValuePair<double, double>(SelectDoubleReader(reader.ReadByte())(reader), SelectDoubleReader(reader.ReadByte())(reader));
                    }

                    contractsTable.Add(new ContractInfo(name, description, currency, steps));
                }

                isContractsLoaded = true;
            }

            LogMessage(contractsTable.Count + " contracts");
            HandleStateChange(SlotState.Ready);
            SendLayersList();
        }
        /// <summary>
        /// The server's echo of the subscribed names, only logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadLayersList(Stream stream)
        {
            LogMessage("subscribed: " + string.Join(", ", ReadStrings(layersReader = new BinaryReader(stream))));
        }
        /// <summary>
        /// Reads the whole frame, then updates the pending entries that carry the same server id.
        /// Filled or cancelled orders leave the pending count; others take the new price, amount
        /// and remaining amount. Updates for securities without a layer are dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadOrdersUpdate(Stream stream)
        {
            BinaryReader reader = ordersReader = new BinaryReader(stream);
            XDLayer layer = FindLayer(reader.ReadString());
            long id = reader.ReadInt64();
            OrderAction action = (OrderAction)reader.ReadByte();
            OrderState state = (OrderState)reader.ReadByte();
            double price = reader.ReadDouble();
            decimal amount = reader.ReadDecimal(), remain = reader.ReadDecimal();
            DateTime time = reader.ReadDateTime();
            if (layer == null)
            {
                return;
            }

            lock (layer.pendingOrders)
            {
                foreach (PendingOrderInfo order in layer.pendingOrders.Values.Where(o => o.orderId == id).ToList())
                {
                    if (state == OrderState.Filled || state == OrderState.Cancelled)
                    {
                        layer.pendingOrders.Remove(order.orderIndex);
                    }
                    else
                    {
                        layer.pendingOrders[order.orderIndex] = new PendingOrderInfo(order.orderIndex, id, action, amount, remain, price);
                    }
                }
            }

            layer.OnOrderStateChanged(action, id, state, price, amount, remain, time);
        }
        /// <summary>
        /// The sign of the amount gives the side. The trade goes through the worker queue, so
        /// trades and position updates reach layers in arrival order and off the receive thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadTradesUpdate(Stream stream)
        {
            BinaryReader reader = tradesReader = new BinaryReader(stream);
            XDLayer layer = FindLayer(reader.ReadString());
            long id = reader.ReadInt64(), orderId = reader.ReadInt64();
            double price = reader.ReadDouble();
            decimal amount = reader.ReadDecimal();
            DateTime time = reader.ReadDateTime();
            NormalizeOrderAmount(ref amount, out TradeAction action);
            if (layer != null)
            {
                EnqueueWork(new OnTradeData(layer, id, orderId, action, price, amount, time));
            }
        }
        /// <summary>
        /// A frame of several books, each read and routed like a StockUpdate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadQuotesUpdate(Stream stream)
        {
            BinaryReader reader = quotesReader = new BinaryReader(stream);
            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                ReadBook(reader);
            }
        }
        /// <summary>
        /// Position updates share the worker queue with trades, keeping their relative order; those
        /// for unknown securities are dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadPortfolioUpdate(Stream stream)
        {
            BinaryReader reader = portfolioReader = new BinaryReader(stream);
            XDLayer layer = FindLayer(reader.ReadString());
            decimal amount = reader.ReadDecimal();
            double price = reader.ReadDouble();
            decimal margin = reader.ReadDecimal(), commission = reader.ReadDecimal();
            if (layer != null)
            {
                EnqueueWork(new OnPositionUpdateData(layer, amount, price, margin, commission));
            }
        }
        /// <summary>
        /// Rebuilds the confirmed orders from the server's list. Each open layer first drops its
        /// confirmed entries and gets OnReplicationBegin, while unconfirmed sends stay. Each listed
        /// order of a known layer gets a fresh local index, with its amount as the remaining
        /// amount, and is reported; orders of unknown securities are skipped. isReplicationDone is
        /// false during the batch, so IsReplications reads true until the end events.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadReplicationData(Stream stream)
        {
            BinaryReader reader = replicationReader = new BinaryReader(stream);
            XDLayer[] all;
            lock (layersLock)
            {
                all = layers.ToArray();
            }

            isReplicationDone = false;
            foreach (XDLayer layer in all)
            {
                DropPendingOrders(layer, true);
                layer.OnReplicationBegin();
            }

            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                XDLayer layer = FindLayer(reader.ReadString());
                long id = reader.ReadInt64();
                OrderAction action = (OrderAction)reader.ReadByte();
                decimal amount = reader.ReadDecimal();
                double price = reader.ReadDouble();
                if (layer != null)
                {
                    int index = Interlocked.Increment(ref lastOrderIndex);
                    lock (layer.pendingOrders)
                    {
                        layer.pendingOrders[index] = new PendingOrderInfo(index, id, action, amount, amount, price);
                    }

                    layer.OnReplicatedOrder(action, id, amount, price);
                }
            }

            isReplicationDone = true;
            foreach (XDLayer layer in all)
            {
                layer.OnReplicationEnd();
            }
        }
        /// <summary>
        /// Name/value pairs; unknown names are ignored, and values not sent keep their old state.
        /// LogLevel is matched against the level list, so it resolves only if that list arrived
        /// earlier. PureExchange is set only by the exact text "True".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadSettingsData(Stream stream)
        {
            BinaryReader reader = settingsReader = new BinaryReader(stream);
            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                string name = reader.ReadString(), value = reader.ReadString();
                switch (name)
                {
                    case "SubAccount": subAccount = value; break;
                    case "Wallet": usedWallet = value; break;
                    case "Currency": baseExchangeCurrency = value; break;
                    case "LogLevel": logLevelIndex = logLevels.IndexOf(value); break;
                    case "PureExchange": isPureExchange = value == bool.TrueString; break;
                }
            }

            NotifyMessage("settings: sub-account " + subAccount + ", wallet " + usedWallet + ", currency " + baseExchangeCurrency + ", log level " + LogLevel);
        }
        /// <summary>
        /// The frame starts with id, kind, security, timeframe in seconds and success; 300 seconds
        /// becomes TimeFrame 5. The request is removed whatever its outcome, and an id with no
        /// client, unknown or already answered, stops reading there. Kind 0 carries candles and any
        /// other value clusters. The client gets its data before OnRequestFinished, so XDLayer can
        /// still find the receiver while the data is delivered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadHistoryData(Stream stream)
        {
            BinaryReader reader = historyReader = new BinaryReader(stream);
            int id = reader.ReadInt32();
            byte kind = reader.ReadByte();
            string security = reader.ReadString();
            TimeFrame tf = ConvertTimeframe(TimeSpan.FromSeconds(reader.ReadInt32()));
            bool ok = reader.ReadBoolean();
            HistoryClientManager.IHistoryClient client;
            lock (historyRequests)
            {
                historyRequests.Remove(id, out client);
            }

            if (client == null)
            {
                return;
            }

            if (kind == 0)
            {
                var candles = new Candle[reader.ReadInt32()];
                for (int i = 0; i < candles.Length; i++)
                {
                    candles[i] = new Candle { Time = reader.ReadDateTime(), Open = reader.ReadDouble(), High = reader.ReadDouble(), Low = reader.ReadDouble(), Close = reader.ReadDouble(), Volume = reader.ReadDecimal() };
                }

                client.OnCandlesReceived(id, security, tf, candles);
            }
            else
            {
                var clusters = new Cluster[reader.ReadInt32()];
                for (int i = 0; i < clusters.Length; i++)
                {
                    clusters[i] = new Cluster { Time = reader.ReadDateTime(), Price = reader.ReadDouble(), Volume = reader.ReadDecimal() };
                }

                client.OnClustersReceived(id, security, tf, clusters);
            }

            client.OnRequestFinished(id, ok);
        }
        /// <summary>
        /// A successful passwd result makes the password given to ChangePassword current; each
        /// result is reported with the server's text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadCommandResult(Stream stream)
        {
            BinaryReader reader = commandReader = new BinaryReader(stream);
            string command = reader.ReadString();
            bool ok = reader.ReadBoolean();
            if (ok && command == "passwd")
            {
                password = newPassword;
            }

            NotifyMessage(command + (ok ? " done: " : " refused: ") + reader.ReadString());
        }
        /// <summary>
        /// Reports the server's status text as a slot message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadStatusUpdate(Stream stream)
        {
            NotifyMessage("status: " + (statusReader = new BinaryReader(stream)).ReadString());
        }
        /// <summary>
        /// Numbers in the contract list carry a form byte: 0 is a double, 1 an int widened to
        /// double, 2 a decimal converted to double. Any other byte throws InvalidDataException,
        /// which ends the frame and is logged by OnReceiveCompleted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Func<BinaryReader, double> SelectDoubleReader(byte valueType)
        {
            return valueType switch
            {
                0 => r => r.ReadDouble(),
                1 => r => r.ReadInt32(),
                2 => r => (double)r.ReadDecimal(),
                _ => throw new InvalidDataException("unknown number form " + valueType)
            };
        }
        /// <summary>
        /// Same scheme for whole numbers: 0 reads Int64, 1 Int32, 2 Int16, each widened to long.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Func<BinaryReader, long> SelectLongReader(byte valueType)
        {
            return valueType switch
            {
                0 => r => r.ReadInt64(),
                1 => r => r.ReadInt32(),
                2 => r => r.ReadInt16(),
                _ => throw new InvalidDataException("unknown number form " + valueType)
            };
        }
        /// <summary>
        /// Sets server time, feature flags, update schema and the candle timeframes that history
        /// requests may use; the timeframe list is replaced under its own lock. The session number
        /// is only logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadSessionInfo(Stream stream)
        {
            BinaryReader reader = sessionReader = new BinaryReader(stream);
            serverTimeHelper.Update(reader.ReadDateTime());
            long session = SelectLongReader(reader.ReadByte())(reader);
            features = (DispatcherSlotFeature)reader.ReadInt32();
            finDataUpdateType = (FinDataUpdateType)reader.ReadByte();
            lock (availableTimeframes)
            {
                availableTimeframes.Clear();
                for (int i = reader.ReadInt32(); i > 0; i--)
                {
                    availableTimeframes.Add((CandleTimeframe)reader.ReadInt32());
                }
            }

            LogMessage("session " + session + ", server time " + ServerTime.ToString("u"));
        }
        /// <summary>
        /// Reports the server's error text as a slot message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadErrorMessage(Stream stream)
        {
            NotifyMessage("error: " + (errorReader = new BinaryReader(stream)).ReadString());
        }
        /// <summary>
        /// The answer to a ping: it updates server time and clears isPingPending, so the next timer
        /// tick sends a new ping instead of dropping the connection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadHeartbeat(Stream stream)
        {
            serverTimeHelper.Update((heartbeatReader = new BinaryReader(stream)).ReadDateTime());
            isPingPending = false;
        }
        /// <summary>
        /// Drops the readers of the previous connection's frames.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetReaders()
        {
            authReader = contractsReader = layersReader = ordersReader = tradesReader = quotesReader = portfolioReader = replicationReader = null;
            pingReader = settingsReader = historyReader = commandReader = statusReader = sessionReader = errorReader = heartbeatReader = null;
            dataReader = stockReader = tickReader = infoReader = orderReader = miscReader = null;
        }
        /// <summary>
        /// Logs, passes the state as int to the dispatcher's callback and notifies slot receivers,
        /// all on the calling thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleStateChange(object state)
        {
            LogMessage("state " + state);
            stateChanged?.Invoke(this, (int)state);
            foreach (IDispatcherSlotEventsReceiver receiver in GetEventsReceivers())
            {
                receiver.OnSlotStateChanged(this);
            }
        }
        /// <summary>
        /// A frame with a single order book.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadStockUpdate(Stream stream)
        {
            ReadBook(stockReader = new BinaryReader(stream));
        }
        /// <summary>
        /// The sign of the amount gives the tick direction. Ticks carry no extra info here, and
        /// ticks for unknown securities are dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadTickData(Stream stream)
        {
            BinaryReader reader = tickReader = new BinaryReader(stream);
            XDLayer layer = FindLayer(reader.ReadString());
            DateTime time = reader.ReadDateTime();
            double price = reader.ReadDouble();
            decimal amount = reader.ReadDecimal();
            NormalizeOrderAmount(ref amount, out TickDirection direction);
            layer?.OnTick(time, price, amount, direction, TickAdditionalInfo.None);
        }
        /// <summary>
        /// Arguments are read left to right, as C# evaluates them: buy deposit, sell deposit, lower
        /// and upper limit, open price, previous close. An unknown security skips the reads; the
        /// payload is a separate stream, so later frames are not affected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadInfoUpdate(Stream stream)
        {
            BinaryReader reader = infoReader = new BinaryReader(stream);
            FindLayer(reader.ReadString())?.OnUpdateDynamicParams(reader.ReadDecimal(), reader.ReadDecimal(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
        }
        /// <summary>
        /// Common part: operation, local index, security, success, server id, and a reason only on
        /// failure. Operation 1 answers SendOrder and is matched by local index. Operation 2
        /// answers a cancel and is reported with result 0 or 1. Any other operation carries a stop
        /// order's full state after the common part.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadOrderReply(Stream stream)
        {
            BinaryReader reader = orderReader = new BinaryReader(stream);
            byte operation = reader.ReadByte();
            int index = reader.ReadInt32();
            XDLayer layer = FindLayer(reader.ReadString());
            bool ok = reader.ReadBoolean();
            long id = reader.ReadInt64();
            OrderOpFailed failed = ok ? null : new OrderOpFailed(reader.ReadString());
            if (layer == null)
            {
                return;
            }

            if (operation == 1)
            {
                PendingOrderInfo order;
                lock (layer.pendingOrders)
                {
                    // A send dropped with its connection reports nothing; the next replication brings the order.
                    if (!layer.pendingOrders.TryGetValue(index, out order))
                    {
                        return;
                    }

                    // Success stores the server id, which marks the entry confirmed; failure
                    // removes it from the pending count.
                    if (ok)
                    {
                        layer.pendingOrders[index] = new PendingOrderInfo(index, id, order.orderAction, order.orderAmount, order.remainAmount, order.orderPrice);
                    }
                    else
                    {
                        layer.pendingOrders.Remove(index);
                    }
                }

                // The layer is told after the lock is released, so receivers do not run while
                // pendingOrders is held.
                if (ok)
                {
                    layer.OnOrderSucceed(id, order.orderAction, order.orderAmount, order.orderPrice);
                }
                else
                {
                    layer.OnOrderSucceedFailed(order.orderAction, order.orderAmount, order.orderPrice, failed);
                }
            }
            else if (operation == 2)
            {
                if (ok)
                {
                    layer.OnOrderSucceedCancel(id, 0);
                }
                else
                {
                    layer.OnOrderSucceedCancelFailed(id, 1, failed);
                }
            }
            else
            {
                // Every state of a stop order comes as a reply of this kind.
                layer.OnStopOrderReceived(reader.ReadDouble(), reader.ReadDecimal(), (OrderAction)reader.ReadByte(), (StopOrderType)reader.ReadByte(), (StopOrderMethod)reader.ReadByte(), reader.ReadInt32(), (int)id, (StopOrderState)reader.ReadByte(), failed);
            }
        }
        /// <summary>
        /// Each entry is a name and a text, reported as one slot message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadMiscData(Stream stream)
        {
            BinaryReader reader = miscReader = new BinaryReader(stream);
            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                NotifyMessage(reader.ReadString() + ": " + reader.ReadString());
            }
        }
        /// <summary>
        /// Replaces the wallet array as a whole with the server's list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadWalletList(Stream stream)
        {
            wallets = ReadStrings(dataReader = new BinaryReader(stream));
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadCurrencyList(Stream stream)
        {
            baseCurrencies = ReadStrings(dataReader = new BinaryReader(stream));
        }
        /// <summary>
        /// Each entry is a name and a decimal value, joined into one message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTopProfiters(Stream Stream)
        {
            BinaryReader reader = dataReader = new BinaryReader(Stream);
            var lines = new List<string>();
            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                lines.Add(reader.ReadString() + " " + reader.ReadDecimal());
            }

            NotifyMessage("top profiters: " + string.Join(", ", lines));
        }
        /// <summary>
        /// Replaces the sub-account list under its own lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadSubAccounts(Stream stream)
        {
            lock (subAccounts)
            {
                subAccounts.Clear();
                subAccounts.AddRange(ReadStrings(dataReader = new BinaryReader(stream)));
            }
        }
        /// <summary>
        /// Replaces the level list under its own lock; LogLevel indexes into it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadLogLevels(Stream stream)
        {
            lock (logLevels)
            {
                logLevels.Clear();
                logLevels.AddRange(ReadStrings(dataReader = new BinaryReader(stream)));
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadDisplayData(Stream stream)
        {
            NotifyMessage((dataReader = new BinaryReader(stream)).ReadString());
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadFooter(Stream stream)
        {
            NotifyMessage("footer: " + (dataReader = new BinaryReader(stream)).ReadString());
        }
        public int HeaderSize { [MethodImpl(MethodImplOptions.NoInlining)] get { return Frame.HeaderSize; } }
        public int MaxOptimalSendSize { [MethodImpl(MethodImplOptions.NoInlining)] get { return 64 * 1024; } }
        /// <summary>
        /// Called by the frame writers. Data goes out in chunks of at most 64 KiB: 150000 bytes go
        /// as 65536, 65536 and 18928. Inside SendFrame, sendLock is already held and is re-entered.
        /// connectionStream is not checked here; SendFrame checks it beforehand.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Send(byte[] Data, int Offset, int Count)
        {
            lock (sendLock)
            {
                for (int sent = 0; sent < Count; sent += MaxOptimalSendSize)
                {
                    connectionStream.Write(Data, Offset + sent, Math.Min(MaxOptimalSendSize, Count - sent));
                }
            }
        }
        /// <summary>
        /// True only for a server object found in the dispatcher's current list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsServerVisible(XDServerInfoObject server)
        {
            return server != null && dispatcher.GetServersList().Contains(server);
        }
        /// <summary>
        /// Completes one frame. A count of 0 from EndRead means the server closed; a short header
        /// read is finished with ReadExactly, and Frame.Complete reads the rest into payload. A
        /// read error on the current stream is a lost connection and ends the loop; on a replaced
        /// stream it is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnReceiveCompleted(IAsyncResult result)
        {
            Stream stream = (Stream)result.AsyncState;
            FrameKind kind;
            byte[] payload;
            try
            {
                int got = stream.EndRead(result);
                if (got == 0)
                {
                    throw new IOException("closed by the server");
                }

                stream.ReadExactly(receiveBuffer, got, Frame.HeaderSize - got);
                Frame.Complete(stream, receiveBuffer, out kind, out payload);
            }
            catch (Exception)
            {
                if (stream == connectionStream)
                {
                    HandleDisconnect();
                }

                return;
            }

            // Each kind maps to its reader; an unknown kind is logged and skipped.
            Action<Stream> read = kind switch
            {
                FrameKind.AuthResponse => ReadAuthResponse,
                FrameKind.ContractsList => ReadContractsList,
                FrameKind.LayersList => ReadLayersList,
                FrameKind.OrdersUpdate => ReadOrdersUpdate,
                FrameKind.TradesUpdate => ReadTradesUpdate,
                FrameKind.QuotesUpdate => ReadQuotesUpdate,
                FrameKind.PortfolioUpdate => ReadPortfolioUpdate,
                FrameKind.ReplicationData => ReadReplicationData,
                FrameKind.SettingsData => ReadSettingsData,
                FrameKind.HistoryData => ReadHistoryData,
                FrameKind.CommandResult => ReadCommandResult,
                FrameKind.StatusUpdate => ReadStatusUpdate,
                FrameKind.SessionInfo => ReadSessionInfo,
                FrameKind.ErrorMessage => ReadErrorMessage,
                FrameKind.Heartbeat => ReadHeartbeat,
                FrameKind.StockUpdate => ReadStockUpdate,
                FrameKind.TickData => ReadTickData,
                FrameKind.InfoUpdate => ReadInfoUpdate,
                FrameKind.OrderReply => ReadOrderReply,
                FrameKind.MiscData => ReadMiscData,
                FrameKind.WalletList => ReadWalletList,
                FrameKind.CurrencyList => ReadCurrencyList,
                FrameKind.TopProfiters => OnTopProfiters,
                FrameKind.SubAccounts => ReadSubAccounts,
                FrameKind.LogLevels => ReadLogLevels,
                FrameKind.DisplayData => ReadDisplayData,
                FrameKind.Footer => ReadFooter,
                _ => s => LogMessage("unknown frame " + kind)
            };
            // The payload gets its own MemoryStream, so a reader that stops early or throws does
            // not shift the next frame; the exception is logged and reading continues.
            try
            {
                read(new MemoryStream(payload));
            }
            catch (Exception e)
            {
                LogMessage(kind + ": " + e.Message);
            }

            // Re-arms only after the handler returns, so frames are handled one at a time, in
            // order.
            TcpStreamReader();
        }
        /// <summary>
        /// The whole frame, from write to Flush, happens under sendLock, so frames from different
        /// threads do not interleave and CloseConnection cannot close mid-frame. Returns false when
        /// there is no connection, or on I/O, disposed-object or null-reference errors; other
        /// exceptions reach the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SendFrame(BinaryWriter writer, Action<BinaryWriter> write)
        {
            lock (sendLock)
            {
                if (connectionStream == null)
                {
                    return false;
                }

                try
                {
                    write(writer);
                    writer.Flush();
                    return true;
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is NullReferenceException)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Order frames start with operation, local index and security: 1 is a send, 2 a cancel, 3
        /// a stop order and 4 a stop cancel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SendOrderFrame(byte operation, int index, string security, Action<BinaryWriter> write)
        {
            return SendFrame(ordersWriter, w =>
            {
                w.Write(operation);
                w.Write(index);
                w.Write(security);
                write(w);
            });
        }
        /// <summary>
        /// A command frame is three strings: the command name and two arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SendCommand(string command, string first, string second)
        {
            return SendFrame(commandWriter, w =>
            {
                w.Write(command);
                w.Write(first);
                w.Write(second);
            });
        }
        /// <summary>
        /// A null value is sent as an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendSetting(string name, string value)
        {
            SendFrame(settingsWriter, w =>
            {
                w.Write(name);
                w.Write(value ?? "");
            });
        }
        /// <summary>
        /// Sends the full set of names, count first, each time a layer is added or removed or
        /// contracts arrive.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendLayersList()
        {
            string[] names;
            lock (layersLock)
            {
                names = layers.Select(l => l.Name).ToArray();
            }

            SendFrame(layersWriter, w =>
            {
                w.Write(names.Length);
                foreach (string name in names)
                {
                    w.Write(name);
                }
            });
        }
        /// <summary>
        /// Refused before an id is taken when the slot is not ready or the timeframe was not
        /// offered in session info. The client is registered before sending, so the answer finds
        /// it. A missing start or end is sent as DateTime.MinValue or DateTime.MaxValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SendHistoryRequest(byte kind, XDLayer sender, CandleTimeframe timeframe, DateTime? start, DateTime? end, HistoryClientManager.IHistoryClient req_receiver, ref int req_id)
        {
            if (!IsReady || !availableTimeframes.Contains(timeframe))
            {
                return false;
            }

            int id = req_id = Interlocked.Increment(ref lastRequestId);
            lock (historyRequests)
            {
                historyRequests[id] = req_receiver;
            }

            return SendFrame(historyWriter, w =>
            {
                w.Write(id);
                w.Write(kind);
                w.Write(sender.Name);
                w.Write((int)timeframe);
                w.Write(start ?? DateTime.MinValue);
                w.Write(end ?? DateTime.MaxValue);
            });
        }
        /// <summary>
        /// Matches by contract name and returns null when no layer has it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private XDLayer FindLayer(string security)
        {
            lock (layersLock)
            {
                return layers.Find(l => l.Name == security);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IDispatcherSlotEventsReceiver[] GetEventsReceivers()
        {
            lock (eventsLock)
            {
                return eventsReceivers.ToArray();
            }
        }
        /// <summary>
        /// Pulses under the lock the worker thread waits on, waking it at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnqueueWork(object item)
        {
            lock (workQueue)
            {
                workQueue.Enqueue(item);
                Monitor.Pulse(workQueue);
            }
        }
        /// <summary>
        /// One order book: levels of price and signed amount, bids positive and asks negative.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadBook(BinaryReader reader)
        {
            var stock = new ContractOrderStock { Security = reader.ReadString() };
            var buy = new List<KeyValuePair<double, decimal>>();
            var sell = new List<KeyValuePair<double, decimal>>();
            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                double price = reader.ReadDouble();
                decimal amount = reader.ReadDecimal();
                // Zero amounts count as bids.
                NormalizeOrderAmount(ref amount, out OrderAction side);
                (side == OrderAction.Buy ? buy : sell).Add(new KeyValuePair<double, decimal>(price, amount));
            }

            stock.BuyPrices = buy.Select(l => l.Key).ToArray();
            stock.BuyAmounts = buy.Select(l => l.Value).ToArray();
            stock.SellPrices = sell.Select(l => l.Key).ToArray();
            stock.SellAmounts = sell.Select(l => l.Value).ToArray();
            // Keys and amounts are sorted together, so each amount stays with its price: levels
            // (101,-2), (100,3), (102,-1), (99,1) give bids 100, 99 and asks 101, 102, best price
            // first.
            Array.Sort(stock.BuyPrices, stock.BuyAmounts, new ComparerDescending());
            Array.Sort(stock.SellPrices, stock.SellAmounts, new ComparerAscending());
            // Books for securities without a layer are dropped.
            FindLayer(stock.Security)?.OnOrderStockUpdate(stock);
        }
        /// <summary>
        /// A count followed by that many strings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string[] ReadStrings(BinaryReader reader)
        {
            string[] items = new string[reader.ReadInt32()];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = reader.ReadString();
            }

            return items;
        }
        /// <summary>
        /// Masks a saved credential with a key of this user and machine; applied twice it gives the
        /// original bytes back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] MaskCredential(byte[] data)
        {
            // The key is the 32-byte SHA-256 of the user name, "@" and the machine name; it
            // repeats every 32 bytes.
            byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName + "@" + Environment.MachineName));
            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= key[i % key.Length];
            }

            // The input array is changed in place and returned.
            return data;
        }
    }
}
