using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Dynamic;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using QUATALOR.Client.History;
using ICore;
using pb.services;
using XDealingServerDispatcher.Properties;
using XProtocol;

namespace XDealingServerDispatcher
{
	public partial class XDDispatcherSlot : IDispatcherSlot, IOutput
	{
		public class XDLayer : ILayer, HistoryClientManager.IHistoryClient
		{
			/// <summary>
			/// Per-receiver subscription record. It carries its own enabled and paused flags, so
			/// one receiver can be muted without touching the others.
			/// </summary>
			private class ReceiverSubscription
			{
				public bool isEnabled;

				public bool isPaused;

				public ILayerEventsReceiver receiver;

				public LayerEventsReceiverSubscribtions subscriptions;
			}

			private bool isLayerActive;

			private Action<XDLayer> destroyedHandler;

			private LayerEventsReceiverSubscribtions receiverSubscriptions;

			/// <summary>
			/// Stock updates are queued here and consumed by stockThread, so the thread that
			/// delivers them does not run the receivers' handlers.
			/// </summary>
			private ConcurrentQueue<ContractOrderStock> stockQueue;

			private Thread stockThread;

			private bool isStockRunning;

			/// <summary>
			/// Tick updates get their own queue and thread, tickThread, so ticks are not delayed
			/// behind stock processing.
			/// </summary>
			private ConcurrentQueue<TickGraphicData> tickQueue;

			private Thread tickThread;

			private bool isDestroyPending;

			private XDDispatcherSlot ownerSlot;

			private IContractInfo contractInfo;

			private bool isReplicationActive;

			private bool isLayerReady;

			private bool isLayerStockReceived;

			private ContractOrderStock currentStock;

			private TickGraphicData currentTick;

			private List<ReceiverSubscription> subscriptions = new List<ReceiverSubscription>();

			/// <summary>
			/// Guards the subscriptions list.
			/// </summary>
			private object subscriptionsLock = new object();

			private decimal buyDeposit;

			private decimal sellDeposit;

			private double lowerPriceLimit;

			private double upperPriceLimit;

			private double openPrice;

			private double previousClosePrice;

			private bool isDisposed;

			/// <summary>
			/// Readonly, so the dispose lock object can never be swapped between lockers.
			/// </summary>
			private readonly object disposeLock = new object();

			public bool IsDestroyed
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					return true;
				}
			}

			public event Action<XDLayer> Destroyed
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				add{}
				[MethodImpl(MethodImplOptions.NoInlining)]
				remove{}
			}

			public LayerEventsReceiverSubscribtions Subscriptions
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					return default(LayerEventsReceiverSubscribtions);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public XDLayer(XDDispatcherSlot slot, IContractInfo contract_info)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void LogMessage(string message)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void LogException(Exception exception)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public LayerEventsReceiverSubscribtions GetAllEvRecSubscriptions()
			{
				return default(LayerEventsReceiverSubscribtions);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnUpdateDynamicParams(decimal BuyDeposit, decimal SellDeposit, double LowerPriceLimit, double UpperPriceLimit, double OpenPrice, double PreviousClosePrice)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnReplicationBegin()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnReplicationEnd()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnPositionUpdate(decimal Amount, double Price, decimal VariationMargin, decimal Commission)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnTrade(long ID, long OrderID, TradeAction Direction, double Price, decimal Amount, DateTime DateTime)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderSucceed(long ID, OrderAction Direction, decimal Amount, double Price)
			{
			}

			/// <summary>
			/// failed_obj is optional and defaults to null when the caller has no failure details.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderSucceedFailed(OrderAction Direction, decimal Amount, double Price, OrderOpFailed failed_obj = null)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderSucceedCancel(long ID, int Result)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderSucceedCancelFailed(long ID, int Result, OrderOpFailed failed_obj = null)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderStateChanged(OrderAction Action, long ID, OrderState State, double Price, decimal Amount, decimal RemainAmount, DateTime DateTime)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnReplicatedOrder(OrderAction Action, long ID, decimal Amount, double Price)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnStopOrderReceived(double Price, decimal Amount, OrderAction Direction, StopOrderType Type, StopOrderMethod Method, int ThrowRange, int ID, StopOrderState State, OrderOpFailed failed_obj = null)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderStockUpdate(ContractOrderStock Stock)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ProcessStockQueue()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnTick(DateTime DateTime, double Price, decimal Amount, TickDirection Direction, TickAdditionalInfo AdditionalInfo)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ProcessTickQueue()
			{
			}

			public string Name { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string); } }

			public IDispatcherSlot DispatcherSlot { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(IDispatcherSlot); } }

			public IContractInfo ContractInfo { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(IContractInfo); } }

			public bool IsReplications { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }

			public bool IsReplicationsDone { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }

			public bool IsStockReceived { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }

			public int EventReceiversCount { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(int); } }

			public ContractOrderStock LastStock { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(ContractOrderStock); } }

			public TickGraphicData LastTick { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(TickGraphicData); } }

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void AddLayerEventsReceiver(ILayerEventsReceiver EventsReceiver)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void RemoveLayerEventsReceiver(ILayerEventsReceiver EventsReceiver)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void ForceDestroy()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool IsDynamicParameterAvailable(ContractDynamicParameterType Parameter)
			{
				return true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public double GetDynamicParameterValue(ContractDynamicParameterType Parameter)
			{
				return default(double);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool SendOrder(OrderAction Direction, double Price, decimal Amount, OrderFlags Flags)
			{
				return true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool CancelOrder(string ID)
			{
				return true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool SendStopOrder(double Price, decimal Amount, OrderAction Direction, StopOrderType Type, StopOrderMethod Method, int ThrowRange)
			{
				return true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool CancelStopOrder(string ID, StopOrderType Type)
			{
				return true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool RequestCandles(ILayerEventsReceiver receiver, CandleTimeframe timeframe, DateTime? start, DateTime? end)
			{
				return true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool RequestClusters(ILayerEventsReceiver receiver, CandleTimeframe timeframe, DateTime? start, DateTime? end)
			{
				return true;
			}

			/// <summary>
			/// Explicit interface implementation: callable only through a
			/// HistoryClientManager.IHistoryClient reference, not on XDLayer directly.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			void HistoryClientManager.IHistoryClient.OnCandlesReceived(int id, string security, TimeFrame tf, Candle[] data)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			void HistoryClientManager.IHistoryClient.OnClustersReceived(int id, string security, TimeFrame tf, Cluster[] data)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			void HistoryClientManager.IHistoryClient.OnRequestFinished(int id, bool success)
			{
			}
		}

		/// <summary>
		/// A struct, so copies are independent. Changing a copy taken from a collection does not
		/// change the stored entry.
		/// </summary>
		private struct PendingOrderInfo
		{
			public int orderIndex;

			public OrderAction orderAction;

			public long orderId;

			public decimal orderAmount;

			public decimal remainAmount;

			public double orderPrice;

			[MethodImpl(MethodImplOptions.NoInlining)]
			public PendingOrderInfo(int index, long id, OrderAction action, decimal amount, decimal remain, double price) : this()
			{
			}
		}

		/// <summary>
		/// Payload for a position update, carrying the layer it belongs to.
		/// </summary>
		public struct OnPositionUpdateData
		{
			public XDLayer Layer;

			public decimal Amount;

			public double Price;

			public decimal VarMargin;

			public decimal Commission;

			[MethodImpl(MethodImplOptions.NoInlining)]
			public OnPositionUpdateData(XDLayer layer, decimal amount, double price, decimal var_margin, decimal commission) : this()
			{
			}
		}

		/// <summary>
		/// Payload for a single trade, carrying the layer it belongs to.
		/// </summary>
		public struct OnTradeData
		{
			public XDLayer Layer;

			public long ID;

			public long OrderID;

			public TradeAction Action;

			public double Price;

			public decimal Amount;

			public DateTime DateTime;

			[MethodImpl(MethodImplOptions.NoInlining)]
			public OnTradeData(XDLayer layer, long id, long order_id, TradeAction action, double price, decimal amount, DateTime datetime) : this()
			{
			}
		}

		private struct TickSnapshot
		{
			public long snapshotId;

			public int snapshotCount;

			public double snapshotValue;
		}

		/// <summary>
		/// Non-generic IComparer, so both arguments arrive as object and must be cast inside
		/// Compare.
		/// </summary>
		private class ComparerAscending : IComparer
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			public int Compare(object x, object y)
			{
				return 0;
			}
		}

		/// <summary>
		/// Counterpart of ComparerAscending for reverse ordering.
		/// </summary>
		private class ComparerDescending : IComparer
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			public int Compare(object x, object y)
			{
				return 0;
			}
		}

		public class XDDispatcher : IDispatcher, IModule
		{
			/// <summary>
			/// Module key string used to identify this dispatcher.
			/// </summary>
			private readonly string moduleKey = "XDealingServerDispatcher";

			private readonly XDDispatcherSlot[] slots;

			private ILog log;

			private bool isStarted = false;

			private readonly string serversFilePath;

			private readonly string addressesFilePath = "ADDRESS-SERVICE-APP-ID";

			private readonly string archivePath;

			private bool isLoaded;

			private bool isStopping;

			private bool isAutoConnect;

			private bool isConnectionControlEnabled;

			private bool isConnectAnalogEnabled;

			private int connectionTimeout;

			private int maxOrders;

			/// <summary>
			/// Starts true, so trading is blocked until something clears the flag.
			/// </summary>
			private bool isTradingBlocked = true;

			private Action<ReadOnlyCollection<IServerInfo>> serversInfoHandler;

			private bool isInitialized;

			private IApplication application;

			private List<IModuleEventsReceiver> moduleReceivers = new List<IModuleEventsReceiver>();

			private object moduleLock = new object();

			/// <summary>
			/// Settings format version. The static constructor passes it to the settings
			/// registration, so changing it changes the registered version.
			/// </summary>
			public const int SettingVersion = 1;

			/// <summary>
			/// Compile-time constant: consumers in other assemblies keep the value they were built
			/// with until they are recompiled.
			/// </summary>
			public const string SettingKey = "xddispatcher.settings";

			private string settingsFileName;

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal ILog GetLog()
			{
				return default(ILog);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void LogMessage(string message)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal bool GetIsStarted()
			{
				return true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void SetIsStarted(bool value)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void LoadSettings()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void SaveSettings()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ApplySettings()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void LoadAll()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ValidateConfiguration()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void AttachSlot(XDDispatcherSlot slot)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void OnSlotStateChanged(XDDispatcherSlot slot, int state)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ApplyServersList(List<XDServerInfoObject> servers)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private bool LoadActualServers(out List<XDServerInfoObject> outdata)
			{
				outdata = null;
				return true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ApplyAddressSettings(AddressClientManager.AddressesAndSettings settings)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void RefreshServerList()
			{
			}

			public int SlotsCount { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(int); } }

			[MethodImpl(MethodImplOptions.NoInlining)]
			public IDispatcherSlot GetSlot(int Index)
			{
				return default(IDispatcherSlot);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public int GetIndexOfSlot(IDispatcherSlot Slot)
			{
				return default(int);
			}

			public ReadOnlyCollection<IServerInfo> PublicServersInfo { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(ReadOnlyCollection<IServerInfo>); } }

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal List<XDServerInfoObject> GetServersList()
			{
				return default(List<XDServerInfoObject>);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void SetServersList(List<XDServerInfoObject> value)
			{
			}

			public event Action<ReadOnlyCollection<IServerInfo>> ServersInfoListChanged
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				add{}
				[MethodImpl(MethodImplOptions.NoInlining)]
				remove{}
			}

			public int ConnectionControlTimeout { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(int); } [MethodImpl(MethodImplOptions.NoInlining)] set { } }

			public bool IsConnectionControl { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } [MethodImpl(MethodImplOptions.NoInlining)] set { } }

			public bool IsConnectAnalogServers { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } [MethodImpl(MethodImplOptions.NoInlining)] set { } }

			public bool TradingIsBlocked { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } [MethodImpl(MethodImplOptions.NoInlining)] set { } }

			public int MaxOrdersForSecurity { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(int); } }

			public bool IsCryptoDispatcher { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void AutoConnect()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void ResetLoginData()
			{
			}

			public bool IsRunning { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }

			public string ModuleName { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string); } }

			public string ModuleID { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(string); } }

			public Version Version { [MethodImpl(MethodImplOptions.NoInlining)] get { return default(Version); } }

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void AcceptApplication(IApplication app)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Start()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Stop()
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void AddModuleEventsReceiver(IModuleEventsReceiver EventsReceiver)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void RemoveModuleEventsReceiver(IModuleEventsReceiver EventsReceiver)
			{
			}

			/// <summary>
			/// Static constructor: runs once per AppDomain, before the first instance is created or
			/// a static member is used. It registers the settings item before any dispatcher is
			/// constructed.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			static XDDispatcher()
			{
				SettingsCenter.RegisterItem(new SettingArchiveItemInfo("SETTINGS_ITEM_ID")
				{
					DisplayName = Resources.lcl_txt_Dispatcher_SettingsCenterName,
					Version = SettingVersion,
					Flag = (SettingArchiveItemInfoFlags)6
				});
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void OnSettingsItemsChanged(object sender, SettingArchiveItemInfo[] items)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void OnSettingsLoaded(object sender, SettingArchiveEventArgs e)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void OnSettingsSaved(object sender, SettingArchiveEventArgs e)
			{
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public XDDispatcher(byte[] sign)
			{
			}
		}

		/// <summary>
		/// Pairs an index and an id with the time of the entry. Arrays of these back
		/// pendingEntries.
		/// </summary>
		private struct TimedEntry
		{
			public int index;

			public DateTime timestamp;

			public long id;
		}

		/// <summary>
		/// Explicit layout: the three uints overlay the same 12 bytes as rawBytes. firstWord covers
		/// bytes 0–3, secondWord bytes 4–7 and thirdWord bytes 8–11. How the bytes map into each
		/// word follows the machine's byte order, which is little-endian on x86 and x64.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private unsafe struct RawWordUnion
		{
			[FieldOffset(0)]
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
			public fixed byte rawBytes[12];

			[FieldOffset(0)]
			public uint firstWord;

			[FieldOffset(4)]
			public uint secondWord;

			[FieldOffset(8)]
			public uint thirdWord;
		}
	}
}
