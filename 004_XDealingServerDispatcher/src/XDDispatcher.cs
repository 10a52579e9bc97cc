/*
 * Defines the per-instrument layer of a trading slot and the module that owns the slots. XDLayer
 * takes events from its slot, keeps the latest state, and passes each event to the receivers whose
 * subscription flags match. Order books and ticks go through two queues, each drained by its own
 * background thread; other events are delivered on the caller's thread. XDDispatcher creates three
 * slots and loads the server list from the address service or its cached copy. It applies saved
 * settings to the slots, then starts and stops them with the module. A layer lives until its last
 * receiver leaves or the slot is stopped, and its Destroyed event removes it from the slot.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using QUATALOR.Client.History;
using ICore;
using pb.services;
using ProtoBuf;
using QUATALOR.Services.Address;
using XDealingServerDispatcher.Properties;
using XProtocol;

namespace XDealingServerDispatcher
{
	public partial class XDDispatcherSlot : IDispatcherSlot, IOutput
	{
		/// <summary>
		/// Per-instrument view kept by a slot, one per contract name, created through InvokeLayer.
		/// It takes slot callbacks, keeps the latest dynamic parameters, book and tick, and
		/// forwards each event through Notify to the receivers subscribed to that kind. It sends
		/// order and history requests back to its owner slot, and receives history answers as the
		/// slot's history client.
		/// </summary>
		public class XDLayer : ILayer, HistoryClientManager.IHistoryClient
		{
			/// <summary>
			/// One receiver and the event kinds it asked for. isEnabled is cleared on removal, so a
			/// Notify already holding a copy of the list skips the receiver; Notify also skips an
			/// entry whose isPaused is set.
			/// </summary>
			private class ReceiverSubscription
			{
				public bool isEnabled;

				public bool isPaused;

				public ILayerEventsReceiver receiver;

				public LayerEventsReceiverSubscribtions subscriptions;
			}

			/// <summary>
			/// Set in the constructor and cleared by ForceDestroy.
			/// </summary>
			private bool isLayerActive;

			private Action<XDLayer> destroyedHandler;

			/// <summary>
			/// Union of the flags of the enabled receivers. It is recomputed under
			/// subscriptionsLock after each add and remove, and exposed as Subscriptions.
			/// </summary>
			private LayerEventsReceiverSubscribtions receiverSubscriptions;

			/// <summary>
			/// Order books waiting for the stock thread; a null entry carries no book and is only
			/// the wake-up queued by ForceDestroy.
			/// </summary>
			private ConcurrentQueue<ContractOrderStock> stockQueue;

			private Thread stockThread;

			/// <summary>
			/// Loop condition of both queue threads, the tick thread included; ForceDestroy clears
			/// it to end them.
			/// </summary>
			private bool isStockRunning;

			private ConcurrentQueue<TickGraphicData> tickQueue;

			private Thread tickThread;

			/// <summary>
			/// Set when the last receiver is removed; RemoveLayerEventsReceiver reads it after
			/// leaving the lock to decide whether to destroy the layer.
			/// </summary>
			private bool isDestroyPending;

			private XDDispatcherSlot ownerSlot;

			private IContractInfo contractInfo;

			/// <summary>
			/// True between OnReplicationBegin and OnReplicationEnd; IsReplications reports it.
			/// </summary>
			private bool isReplicationActive;

			/// <summary>
			/// Becomes true at the first OnUpdateDynamicParams and is not reset, so parameter
			/// values count as available from then on.
			/// </summary>
			private bool isLayerReady;

			/// <summary>
			/// Set when the stock thread delivers its first book; IsStockReceived reports it.
			/// </summary>
			private bool isLayerStockReceived;

			/// <summary>
			/// Written by the stock thread and read through LastStock without a lock.
			/// </summary>
			private ContractOrderStock currentStock;

			/// <summary>
			/// Written by the tick thread and read through LastTick without a lock.
			/// </summary>
			private TickGraphicData currentTick;

			private List<ReceiverSubscription> subscriptions = new List<ReceiverSubscription>();

			private object subscriptionsLock = new object();

			/// <summary>
			/// Deposits are held as decimal and converted to double only when read through
			/// GetDynamicParameterValue.
			/// </summary>
			private decimal buyDeposit;

			private decimal sellDeposit;

			private double lowerPriceLimit;

			private double upperPriceLimit;

			private double openPrice;

			private double previousClosePrice;

			/// <summary>
			/// Set once, under disposeLock, by ForceDestroy; IsDestroyed reports it.
			/// </summary>
			private bool isDisposed;

			private readonly object disposeLock = new object();

			/// <summary>
			/// Orders sent from this layer and not yet filled or cancelled, by the index they were sent
			/// with.
			/// </summary>
			internal readonly Dictionary<int, PendingOrderInfo> pendingOrders = new Dictionary<int, PendingOrderInfo>();

			/// <summary>
			/// Maps a history request id issued by the slot to the receiver that asked for it. An
			/// entry lives until the slot reports the request finished, and the dictionary is its
			/// own lock.
			/// </summary>
			private readonly Dictionary<int, ILayerEventsReceiver> historyReceivers = new Dictionary<int, ILayerEventsReceiver>();

			public bool IsDestroyed
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					return isDisposed;
				}
			}

			/// <summary>
			/// Raised once, at the end of ForceDestroy; the slot subscribes RemoveLayer when it
			/// adds the layer.
			/// </summary>
			public event Action<XDLayer> Destroyed
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				add { destroyedHandler += value; }
				[MethodImpl(MethodImplOptions.NoInlining)]
				remove { destroyedHandler -= value; }
			}

			public LayerEventsReceiverSubscribtions Subscriptions
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					return receiverSubscriptions;
				}
			}

			/// <summary>
			/// Starts both delivery threads at once, named after the contract. They are background
			/// threads, so they do not keep the process alive, and they run until ForceDestroy
			/// stops them.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public XDLayer(XDDispatcherSlot slot, IContractInfo contract_info)
			{
				ownerSlot = slot;
				contractInfo = contract_info;
				stockQueue = new ConcurrentQueue<ContractOrderStock>();
				tickQueue = new ConcurrentQueue<TickGraphicData>();
				isStockRunning = true;
				isLayerActive = true;
				stockThread = new Thread(ProcessStockQueue) { IsBackground = true, Name = "stock " + contract_info.Name };
				tickThread = new Thread(ProcessTickQueue) { IsBackground = true, Name = "ticks " + contract_info.Name };
				stockThread.Start();
				tickThread.Start();
			}

			/// <summary>
			/// Tags each line with the slot's text and the contract name, so messages of different
			/// layers can be told apart.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void LogMessage(string message)
			{
				ownerSlot.LogWithSource(message, ownerSlot.Text + " " + Name);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void LogException(Exception exception)
			{
				LogMessage(exception.GetType().Name + ": " + exception.Message);
			}

			/// <summary>
			/// ORs the flags of the enabled receivers: receivers asking for Stock and for
			/// Ticks|Orders give Stock|Ticks|Orders, and an empty list gives None. Callers that
			/// already hold subscriptionsLock re-enter it, which Monitor allows.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public LayerEventsReceiverSubscribtions GetAllEvRecSubscriptions()
			{
				LayerEventsReceiverSubscribtions all = LayerEventsReceiverSubscribtions.None;
				lock (subscriptionsLock)
				{
					foreach (ReceiverSubscription subscription in subscriptions)
					{
						all |= subscription.isEnabled ? subscription.subscriptions : LayerEventsReceiverSubscribtions.None;
					}
				}

				return all;
			}

			/// <summary>
			/// Stores the six values as one set and marks the layer ready before notifying, so a
			/// receiver reading parameters inside OnDynamicParams sees the new values.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnUpdateDynamicParams(decimal BuyDeposit, decimal SellDeposit, double LowerPriceLimit, double UpperPriceLimit, double OpenPrice, double PreviousClosePrice)
			{
				buyDeposit = BuyDeposit;
				sellDeposit = SellDeposit;
				lowerPriceLimit = LowerPriceLimit;
				upperPriceLimit = UpperPriceLimit;
				openPrice = OpenPrice;
				previousClosePrice = PreviousClosePrice;
				isLayerReady = true;
				Notify(LayerEventsReceiverSubscribtions.DynamicParams, r => r.OnDynamicParams(this));
			}

			/// <summary>
			/// Called by the slot around a replication batch. Receivers of the Replication kind get
			/// true at the start and false at the end, and IsReplications reads the flag in
			/// between.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnReplicationBegin()
			{
				isReplicationActive = true;
				Notify(LayerEventsReceiverSubscribtions.Replication, r => r.OnReplication(this, true));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnReplicationEnd()
			{
				isReplicationActive = false;
				Notify(LayerEventsReceiverSubscribtions.Replication, r => r.OnReplication(this, false));
			}

			/// <summary>
			/// Position and trade callbacks come from the slot's worker thread, in the order the
			/// server sent them, and go straight to receivers.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnPositionUpdate(decimal Amount, double Price, decimal VariationMargin, decimal Commission)
			{
				Notify(LayerEventsReceiverSubscribtions.Position, r => r.OnPositionUpdate(this, Amount, Price, VariationMargin, Commission));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnTrade(long ID, long OrderID, TradeAction Direction, double Price, decimal Amount, DateTime DateTime)
			{
				Notify(LayerEventsReceiverSubscribtions.Trades, r => r.OnTrade(this, ID, OrderID, Direction, Price, Amount, DateTime));
			}

			/// <summary>
			/// Called from the slot's receive thread when the server confirms a sent order; the
			/// server's ID is passed on with the order's direction, amount and price.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderSucceed(long ID, OrderAction Direction, decimal Amount, double Price)
			{
				Notify(LayerEventsReceiverSubscribtions.Orders, r => r.OnOrderSucceed(this, ID, Direction, Amount, Price));
			}

			/// <summary>
			/// Runs on the receive thread for a server refusal. For a refusal decided before
			/// sending, it runs on the thread that called SendOrder.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderSucceedFailed(OrderAction Direction, decimal Amount, double Price, OrderOpFailed failed_obj = null)
			{
				Notify(LayerEventsReceiverSubscribtions.Orders, r => r.OnOrderFailed(this, Direction, Amount, Price, failed_obj));
			}

			/// <summary>
			/// The slot passes Result 0 for a confirmed cancel; a refused cancel goes to
			/// OnOrderSucceedCancelFailed with 1.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderSucceedCancel(long ID, int Result)
			{
				Notify(LayerEventsReceiverSubscribtions.Orders, r => r.OnOrderCancelled(this, ID, Result));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderSucceedCancelFailed(long ID, int Result, OrderOpFailed failed_obj = null)
			{
				Notify(LayerEventsReceiverSubscribtions.Orders, r => r.OnOrderCancelFailed(this, ID, Result, failed_obj));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderStateChanged(OrderAction Action, long ID, OrderState State, double Price, decimal Amount, decimal RemainAmount, DateTime DateTime)
			{
				Notify(LayerEventsReceiverSubscribtions.Orders, r => r.OnOrderStateChanged(this, Action, ID, State, Price, Amount, RemainAmount, DateTime));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnReplicatedOrder(OrderAction Action, long ID, decimal Amount, double Price)
			{
				Notify(LayerEventsReceiverSubscribtions.Replication, r => r.OnReplicatedOrder(this, Action, ID, Amount, Price));
			}

			/// <summary>
			/// A stop order refused locally by the slot arrives here with ID 0 and the Rejected
			/// state.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnStopOrderReceived(double Price, decimal Amount, OrderAction Direction, StopOrderType Type, StopOrderMethod Method, int ThrowRange, int ID, StopOrderState State, OrderOpFailed failed_obj = null)
			{
				Notify(LayerEventsReceiverSubscribtions.Orders, r => r.OnStopOrder(this, Price, Amount, Direction, Type, Method, ThrowRange, ID, State, failed_obj));
			}

			/// <summary>
			/// Only queues the book, so slow receivers do not hold up the receive thread; the stock
			/// thread delivers it.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnOrderStockUpdate(ContractOrderStock Stock)
			{
				Enqueue(stockQueue, Stock);
			}

			/// <summary>
			/// Body of the stock thread: records the book as LastStock, marks the first one
			/// received, then notifies Stock receivers, one book at a time in arrival order.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ProcessStockQueue()
			{
				RunQueue(stockQueue, stock =>
				{
					currentStock = stock;
					isLayerStockReceived = true;
					Notify(LayerEventsReceiverSubscribtions.Stock, r => r.OnStock(this, stock));
				});
			}

			/// <summary>
			/// Wraps the tick for the tick thread; as with books, receivers are not called on the
			/// slot's receive thread.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void OnTick(DateTime DateTime, double Price, decimal Amount, TickDirection Direction, TickAdditionalInfo AdditionalInfo)
			{
				Enqueue(tickQueue, new TickGraphicData { DateTime = DateTime, Price = Price, Amount = Amount, Direction = Direction, AdditionalInfo = AdditionalInfo });
			}

			/// <summary>
			/// Body of the tick thread: records LastTick, then notifies Ticks receivers in arrival
			/// order.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ProcessTickQueue()
			{
				RunQueue(tickQueue, tick =>
				{
					currentTick = tick;
					Notify(LayerEventsReceiverSubscribtions.Ticks, r => r.OnTick(this, tick));
				});
			}

			public string Name { [MethodImpl(MethodImplOptions.NoInlining)] get { return contractInfo.Name; } }

			public IDispatcherSlot DispatcherSlot { [MethodImpl(MethodImplOptions.NoInlining)] get { return ownerSlot; } }

			public IContractInfo ContractInfo { [MethodImpl(MethodImplOptions.NoInlining)] get { return contractInfo; } }

			public bool IsReplications { [MethodImpl(MethodImplOptions.NoInlining)] get { return isReplicationActive; } }

			/// <summary>
			/// True only when this layer is outside a replication batch and the slot reports its
			/// replication complete.
			/// </summary>
			public bool IsReplicationsDone { [MethodImpl(MethodImplOptions.NoInlining)] get { return !isReplicationActive && ownerSlot.IsReplicationsDone; } }

			public bool IsStockReceived { [MethodImpl(MethodImplOptions.NoInlining)] get { return isLayerStockReceived; } }

			/// <summary>
			/// Reads the count without taking subscriptionsLock.
			/// </summary>
			public int EventReceiversCount { [MethodImpl(MethodImplOptions.NoInlining)] get { return subscriptions.Count; } }

			public ContractOrderStock LastStock { [MethodImpl(MethodImplOptions.NoInlining)] get { return currentStock; } }

			public TickGraphicData LastTick { [MethodImpl(MethodImplOptions.NoInlining)] get { return currentTick; } }

			/// <summary>
			/// A receiver already present is ignored, so adding it twice does not double its
			/// events. Its Subscriptions flags are copied now; a later change on the receiver is
			/// not seen until it is removed and added again. New entries start enabled and not
			/// paused.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void AddLayerEventsReceiver(ILayerEventsReceiver EventsReceiver)
			{
				lock (subscriptionsLock)
				{
					if (subscriptions.Exists(s => s.receiver == EventsReceiver))
					{
						return;
					}

					subscriptions.Add(new ReceiverSubscription { isEnabled = true, receiver = EventsReceiver, subscriptions = EventsReceiver.Subscriptions });
					receiverSubscriptions = GetAllEvRecSubscriptions();
				}
			}

			/// <summary>
			/// Removes every entry for the receiver and clears isEnabled on each. When no receiver
			/// is left, the layer destroys itself; removing from a layer that had none also ends in
			/// destruction.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void RemoveLayerEventsReceiver(ILayerEventsReceiver EventsReceiver)
			{
				lock (subscriptionsLock)
				{
					foreach (ReceiverSubscription subscription in subscriptions.FindAll(s => s.receiver == EventsReceiver))
					{
						subscription.isEnabled = false;
						subscriptions.Remove(subscription);
					}

					receiverSubscriptions = GetAllEvRecSubscriptions();
					isDestroyPending = subscriptions.Count == 0;
				}

				// The layer lives while someone listens to it.
				if (isDestroyPending)
				{
					ForceDestroy();
				}
			}

			/// <summary>
			/// Runs its body once: the first caller sets isDisposed under disposeLock, and later
			/// callers return. It clears the run flag and queues a null into each queue, so a
			/// thread blocked in RunQueue wakes and sees the stop. Items still queued are then
			/// dropped, and Destroyed removes the layer from its slot, which sends the slot's new
			/// layer list.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void ForceDestroy()
			{
				lock (disposeLock)
				{
					if (isDisposed)
					{
						return;
					}

					isDisposed = true;
				}

				isStockRunning = false;
				isLayerActive = false;
				Enqueue(stockQueue, null);
				Enqueue(tickQueue, null);
				destroyedHandler?.Invoke(this);
			}

			/// <summary>
			/// The answer does not depend on Parameter: it is false before the first
			/// OnUpdateDynamicParams and true for every kind after it.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool IsDynamicParameterAvailable(ContractDynamicParameterType Parameter)
			{
				if (!isLayerReady)
				{
					return false;
				}

				return true;
			}

			/// <summary>
			/// Deposits are converted from decimal to double here; a parameter kind not listed in
			/// the switch gives 0.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public double GetDynamicParameterValue(ContractDynamicParameterType Parameter)
			{
				switch (Parameter)
				{
					case ContractDynamicParameterType.BuyDeposit: return (double)buyDeposit;
					case ContractDynamicParameterType.SellDeposit: return (double)sellDeposit;
					case ContractDynamicParameterType.LowerPriceLimit: return lowerPriceLimit;
					case ContractDynamicParameterType.UpperPriceLimit: return upperPriceLimit;
					case ContractDynamicParameterType.OpenPrice: return openPrice;
					case ContractDynamicParameterType.PreviousClosePrice: return previousClosePrice;
				}

				return default(double);
			}

			/// <summary>
			/// The slot rounds the price to the contract step, checks the limits, and reports any
			/// refusal back through OnOrderSucceedFailed.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool SendOrder(OrderAction Direction, double Price, decimal Amount, OrderFlags Flags)
			{
				return ownerSlot.SendOrder(this, Direction, Price, Amount, Flags);
			}

			/// <summary>
			/// IDs travel as strings. One that does not parse as a long, such as "abc", returns
			/// false without sending; "42" cancels server order 42.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool CancelOrder(string ID)
			{
				return long.TryParse(ID, out long id) && ownerSlot.CancelOrder(this, id);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool SendStopOrder(double Price, decimal Amount, OrderAction Direction, StopOrderType Type, StopOrderMethod Method, int ThrowRange)
			{
				return ownerSlot.SendStopOrder(this, Price, Amount, Direction, Type, Method, ThrowRange);
			}

			/// <summary>
			/// Stop order IDs parse as int, matching the int ID passed to OnStopOrderReceived.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool CancelStopOrder(string ID, StopOrderType Type)
			{
				return int.TryParse(ID, out int id) && ownerSlot.CancelStopOrder(this, id, Type);
			}

			/// <summary>
			/// Passes the layer itself as the history client, so the answer comes back through the
			/// IHistoryClient methods below, which find the receiver by request id. When the slot
			/// refuses, nothing is recorded.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool RequestCandles(ILayerEventsReceiver receiver, CandleTimeframe timeframe, DateTime? start, DateTime? end)
			{
				// Held while asking, so an answer cannot come before its receiver is known.
				lock (historyReceivers)
				{
					if (!ownerSlot.RequestCandles(this, timeframe, start, end, this, out int id))
					{
						return false;
					}

					historyReceivers[id] = receiver;
				}

				return true;
			}

			/// <summary>
			/// Same path as RequestCandles, with the answer arriving through OnClustersReceived.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool RequestClusters(ILayerEventsReceiver receiver, CandleTimeframe timeframe, DateTime? start, DateTime? end)
			{
				// Held while asking, so an answer cannot come before its receiver is known.
				lock (historyReceivers)
				{
					if (!ownerSlot.RequestClusters(this, timeframe, start, end, this, out int id))
					{
						return false;
					}

					historyReceivers[id] = receiver;
				}

				return true;
			}

			/// <summary>
			/// Runs on the slot's receive thread, and an id with no receiver is ignored. The slot
			/// calls this before OnRequestFinished, so the receiver is still registered when the
			/// data arrives.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			void HistoryClientManager.IHistoryClient.OnCandlesReceived(int id, string security, TimeFrame tf, Candle[] data)
			{
				GetHistoryReceiver(id)?.OnCandles(this, data);
			}

			/// <summary>
			/// Same lookup as for candles; cluster data for an id with no receiver is dropped.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			void HistoryClientManager.IHistoryClient.OnClustersReceived(int id, string security, TimeFrame tf, Cluster[] data)
			{
				GetHistoryReceiver(id)?.OnClusters(this, data);
			}

			/// <summary>
			/// Forgets the request's receiver. A failure is only logged; receivers get no separate
			/// failure call.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			void HistoryClientManager.IHistoryClient.OnRequestFinished(int id, bool success)
			{
				lock (historyReceivers)
				{
					historyReceivers.Remove(id);
				}

				if (!success)
				{
					LogMessage("history request " + id + " failed");
				}
			}

			/// <summary>
			/// Copies the list under the lock and calls receivers outside it, so a slow receiver
			/// does not hold up adds and removes on other threads. A receiver is called only if it
			/// is enabled, not paused and subscribed to kind. An exception from one receiver is
			/// logged, and the rest are still called.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void Notify(LayerEventsReceiverSubscribtions kind, Action<ILayerEventsReceiver> call)
			{
				ReceiverSubscription[] targets;
				lock (subscriptionsLock)
				{
					targets = subscriptions.ToArray();
				}

				foreach (ReceiverSubscription subscription in targets)
				{
					if (subscription.isEnabled && !subscription.isPaused && (subscription.subscriptions & kind) != 0)
					{
						try
						{
							call(subscription.receiver);
						}
						catch (Exception exception)
						{
							LogException(exception);
						}
					}
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private ILayerEventsReceiver GetHistoryReceiver(int id)
			{
				lock (historyReceivers)
				{
					return historyReceivers.TryGetValue(id, out ILayerEventsReceiver receiver) ? receiver : null;
				}
			}

			/// <summary>
			/// Enqueues and pulses under the queue's own monitor, which RunQueue also holds while
			/// it checks for emptiness before waiting. That pairing keeps an item added between the
			/// drain and the wait from going unseen.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private static void Enqueue<T>(ConcurrentQueue<T> queue, T item)
			{
				lock (queue)
				{
					queue.Enqueue(item);
					Monitor.Pulse(queue);
				}
			}

			/// <summary>
			/// Delivers what the queue gets until the layer is destroyed; the null queued on
			/// destruction wakes it.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void RunQueue<T>(ConcurrentQueue<T> queue, Action<T> deliver) where T : class
			{
				while (isStockRunning)
				{
					// The flag is checked again before each item, so once ForceDestroy has run,
					// the remaining items are dropped rather than delivered.
					while (isStockRunning && queue.TryDequeue(out T item))
					{
						// Nulls are the wake-ups queued on destruction and carry nothing to
						// deliver.
						if (item != null)
						{
							deliver(item);
						}
					}

					lock (queue)
					{
						// Emptiness and the flag are checked under the lock that Enqueue pulses
						// under, so a pulse cannot fall between the check and the wait; Wait
						// releases the lock while blocked.
						if (queue.IsEmpty && isStockRunning)
						{
							Monitor.Wait(queue);
						}
					}
				}
			}
		}

		/// <summary>
		/// An order counted against MaxOrdersForSecurity, keyed in pendingOrders by the slot's
		/// local orderIndex. orderId stays 0 until the server confirms the send, and
		/// DropPendingOrders uses that zero to tell unconfirmed sends from confirmed orders.
		/// remainAmount starts equal to the amount and follows order updates.
		/// </summary>
		internal struct PendingOrderInfo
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
				orderIndex = index;
				orderId = id;
				orderAction = action;
				orderAmount = amount;
				remainAmount = remain;
				orderPrice = price;
			}
		}

		/// <summary>
		/// A position update queued to the slot's worker thread together with the layer it belongs
		/// to.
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
				Layer = layer;
				Amount = amount;
				Price = price;
				VarMargin = var_margin;
				Commission = commission;
			}
		}

		/// <summary>
		/// A trade queued to the slot's worker thread together with its layer, so trades and
		/// position updates keep their arrival order.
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
				Layer = layer;
				ID = id;
				OrderID = order_id;
				Action = action;
				Price = price;
				Amount = amount;
				DateTime = datetime;
			}
		}

		private struct TickSnapshot
		{
			public long snapshotId;

			public int snapshotCount;

			public double snapshotValue;
		}

		/// <summary>
		/// Non-generic comparer for Array.Sort over boxed double price keys; a key that is not a
		/// double throws InvalidCastException. It sorts lowest first, the order ReadBook gives the
		/// ask side.
		/// </summary>
		private class ComparerAscending : IComparer
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			public int Compare(object x, object y)
			{
				return ((double)x).CompareTo((double)y);
			}
		}

		/// <summary>
		/// Swaps the arguments to sort highest first, the order ReadBook gives the bid side, so the
		/// best bid comes first.
		/// </summary>
		private class ComparerDescending : IComparer
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			public int Compare(object x, object y)
			{
				return ((double)y).CompareTo((double)x);
			}
		}

		/// <summary>
		/// Module that owns the slots. It is nested in XDDispatcherSlot, which lets it reach the
		/// slot's private members such as EncodeCredential and ClearLayers. Start loads the server
		/// list and settings before auto-connecting, and Stop disconnects each slot and destroys
		/// its layers.
		/// </summary>
		public class XDDispatcher : IDispatcher, IModule
		{
			/// <summary>
			/// Serves as ModuleID and as the prefix of each log line.
			/// </summary>
			private readonly string moduleKey = "XDealingServerDispatcher";

			/// <summary>
			/// Sized to three by the constructor; AttachSlot fills the entries in order.
			/// </summary>
			private readonly XDDispatcherSlot[] slots;

			private ILog log;

			/// <summary>
			/// Read and written under moduleLock in Start and Stop.
			/// </summary>
			private bool isStarted = false;

			/// <summary>
			/// Cache of the last address-service response, read back when the service gives
			/// nothing.
			/// </summary>
			private readonly string serversFilePath;

			private readonly string addressesFilePath = "ADDRESS-SERVICE-APP-ID";

			private readonly string archivePath;

			private bool isLoaded;

			/// <summary>
			/// True while Stop tears the slots down, so IsRunning already reports false.
			/// </summary>
			private bool isStopping;

			private bool isAutoConnect;

			private bool isConnectionControlEnabled;

			private bool isConnectAnalogEnabled;

			/// <summary>
			/// Ping period in milliseconds for the slots' connection control; ValidateConfiguration
			/// keeps it at 1000 or more.
			/// </summary>
			private int connectionTimeout;

			/// <summary>
			/// Limit of pending orders per layer. It is 10 until the address-service settings give
			/// another value.
			/// </summary>
			private int maxOrders;

			/// <summary>
			/// Starts true, so orders and stop orders are refused until TradingIsBlocked is set to
			/// false.
			/// </summary>
			private bool isTradingBlocked = true;

			private Action<ReadOnlyCollection<IServerInfo>> serversInfoHandler;

			private bool isInitialized;

			private IApplication application;

			/// <summary>
			/// Guarded by moduleLock when changed.
			/// </summary>
			private List<IModuleEventsReceiver> moduleReceivers = new List<IModuleEventsReceiver>();

			private object moduleLock = new object();

			public const int SettingVersion = 1;

			public const string SettingKey = "xddispatcher.settings";

			/// <summary>
			/// Set to the archive folder by the constructor, and replaced by the folder of each
			/// SettingsCenter load or save event.
			/// </summary>
			private string settingsFileName;

			/// <summary>
			/// The dealing servers of the last list, from the address service or from serversFilePath.
			/// </summary>
			private List<XDServerInfoObject> servers = new List<XDServerInfoObject>();

			/// <summary>
			/// Key/value pairs of the last settings file that LoadSettings accepted; ApplySettings
			/// reads from it.
			/// </summary>
			private Dictionary<string, string> loadedSettings = new Dictionary<string, string>();

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal ILog GetLog()
			{
				return log;
			}

			/// <summary>
			/// No log exists until AcceptApplication; before that, messages are dropped.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void LogMessage(string message)
			{
				GetLog()?.Write(moduleKey + ": " + message);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal bool GetIsStarted()
			{
				return isStarted;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void SetIsStarted(bool value)
			{
				isStarted = value;
			}

			/// <summary>
			/// Lines without '=' are skipped; the others split at the first '=', so
			/// "Slot0.Account=a=b" gives key "Slot0.Account" and value "a=b". A repeated key makes
			/// ToDictionary throw. A file whose Version is not SettingVersion is ignored whole and
			/// current values stay; a missing file changes nothing.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void LoadSettings()
			{
				if (!File.Exists(settingsFileName))
				{
					return;
				}

				Dictionary<string, string> data = File.ReadAllLines(settingsFileName).Where(l => l.Contains('='))
					.ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
				if (!data.TryGetValue("Version", out string version) || version != SettingVersion.ToString())
				{
					LogMessage("settings of another version are not loaded");
					return;
				}

				loadedSettings = data;
				ApplySettings();
				LogMessage("settings loaded");
			}

			/// <summary>
			/// Writes the format LoadSettings reads: Version first, then the global values, then a
			/// "Slot&lt;i&gt;." block per slot. Booleans are written with bool.ToString, which
			/// ApplySettings compares with bool.TrueString. The password is stored only when
			/// SavePassword is set, masked and Base64-encoded, and is empty otherwise. A slot
			/// without a server gets an empty Server value.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void SaveSettings()
			{
				var lines = new List<string>
				{
					"Version=" + SettingVersion,
					"ConnectionControlTimeout=" + connectionTimeout,
					"IsConnectionControl=" + isConnectionControlEnabled,
					"IsConnectAnalogServers=" + isConnectAnalogEnabled
				};
				for (int i = 0; i < slots.Length; i++)
				{
					XDDispatcherSlot slot = slots[i];
					string prefix = "Slot" + i + ".";
					lines.Add(prefix + "Account=" + slot.Account);
					lines.Add(prefix + "SavePassword=" + slot.SavePassword);
					lines.Add(prefix + "Password=" + (slot.SavePassword ? slot.EncodeCredential(slot.Password) : ""));
					lines.Add(prefix + "AutoConnect=" + slot.AutoConnect);
					lines.Add(prefix + "Server=" + slot.ServerInfo?.UniqueId);
				}

				// The folder is created first, since a SettingsCenter event may point the file to
				// a new folder.
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settingsFileName)));
				File.WriteAllLines(settingsFileName, lines);
				LogMessage("settings saved");
			}

			/// <summary>
			/// Get turns a missing or empty value into null. int.TryParse on null fails and sets
			/// the timeout to 0, which ValidateConfiguration raises to 1000. A flag counts as set
			/// only for the exact text "True". A stored password is dropped when SavePassword is
			/// off. The saved server is looked up by UniqueId in the current list, so the list must
			/// be loaded first; an unknown id leaves the slot without a server.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ApplySettings()
			{
				string Get(string key) => loadedSettings.TryGetValue(key, out string value) && value.Length > 0 ? value : null;
				int.TryParse(Get("ConnectionControlTimeout"), out connectionTimeout);
				isConnectionControlEnabled = Get("IsConnectionControl") == bool.TrueString;
				isConnectAnalogEnabled = Get("IsConnectAnalogServers") == bool.TrueString;
				for (int i = 0; i < slots.Length; i++)
				{
					XDDispatcherSlot slot = slots[i];
					string prefix = "Slot" + i + ".";
					slot.Account = Get(prefix + "Account");
					slot.SavePassword = Get(prefix + "SavePassword") == bool.TrueString;
					slot.Password = slot.SavePassword ? slot.DecodeCredential(Get(prefix + "Password")) : null;
					slot.AutoConnect = Get(prefix + "AutoConnect") == bool.TrueString;
					slot.ServerInfo = servers.Find(s => s.UniqueId == Get(prefix + "Server"));
				}

				ValidateConfiguration();
			}

			/// <summary>
			/// The server list comes first, so ApplySettings can resolve each slot's saved server
			/// against it.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void LoadAll()
			{
				RefreshServerList();
				LoadSettings();
				isLoaded = true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ValidateConfiguration()
			{
				// The connection control timer cannot run faster than once a second.
				connectionTimeout = Math.Max(connectionTimeout, 1000);
			}

			/// <summary>
			/// Puts the slot into the first empty entry and routes its state changes to
			/// OnSlotStateChanged; the constructor calls it three times to fill the array.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void AttachSlot(XDDispatcherSlot slot)
			{
				slots[Array.IndexOf(slots, null)] = slot;
				slot.stateChanged = OnSlotStateChanged;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void OnSlotStateChanged(XDDispatcherSlot slot, int state)
			{
				LogMessage(slot.Text + " state " + state);
			}

			/// <summary>
			/// Replaces the list, then points each slot with a server at the entry of the new list
			/// with the same UniqueId. A slot whose server is no longer listed is left with none.
			/// Each reassignment raises that slot's ServerInfoChanged, and listeners of
			/// ServersInfoListChanged get a read-only copy of the new list.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ApplyServersList(List<XDServerInfoObject> servers)
			{
				SetServersList(servers);
				foreach (XDDispatcherSlot slot in slots)
				{
					if (slot.ServerInfo != null)
					{
						slot.ServerInfo = servers.Find(s => s.UniqueId == slot.ServerInfo.UniqueId);
					}
				}

				serversInfoHandler?.Invoke(PublicServersInfo);
			}

			/// <summary>
			/// Returns true only for a fresh list from the address service, which is also written
			/// to serversFilePath with the ProtoBuf Serializer. If the service gives nothing, the
			/// cached file is read instead, and the cached list comes back in outdata with false.
			/// With neither source, outdata stays null. Client settings are applied from either
			/// source.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private bool LoadActualServers(out List<XDServerInfoObject> outdata)
			{
				outdata = null;
				AddressClientManager.AddressesAndSettings settings = AddressClientManager.Request();
				bool actual = settings != null;
				if (actual)
				{
					using (FileStream file = File.Create(serversFilePath))
					{
						Serializer.Serialize(file, settings.Response);
					}
				}
				else if (File.Exists(serversFilePath))
				{
					using (FileStream file = File.OpenRead(serversFilePath))
					{
						settings = new AddressClientManager.AddressesAndSettings(Serializer.Deserialize<rsp_addresses_msg>(file));
					}
				}

				if (settings == null)
				{
					return false;
				}

				ApplyAddressSettings(settings);
				// Only the dealing servers of the list are for the slots.
				outdata = settings.EndPoints.Where(e => e.TypeCode == "XD").Select(e => new XDServerInfoObject(e)).ToList();
				return actual;
			}

			/// <summary>
			/// Only the MaxOrdersForSecurity setting is read. A value that does not parse as int
			/// sets the limit to 0, which makes SendOrder refuse once a layer has 0 or more pending
			/// orders; a missing setting leaves the limit unchanged.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void ApplyAddressSettings(AddressClientManager.AddressesAndSettings settings)
			{
				foreach (clientsetting_msg setting in settings.ClientSettings)
				{
					if (setting.Name == "MaxOrdersForSecurity")
					{
						int.TryParse(setting.Value, out maxOrders);
					}
				}
			}

			/// <summary>
			/// Logs which of the three cases happened; a null list leaves the current servers and
			/// slot assignments untouched.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void RefreshServerList()
			{
				bool actual = LoadActualServers(out List<XDServerInfoObject> list);
				LogMessage(actual ? "servers from the address service" : list == null ? "no server list" : "servers kept from the last start");
				if (list != null)
				{
					ApplyServersList(list);
				}
			}

			public int SlotsCount { [MethodImpl(MethodImplOptions.NoInlining)] get { return slots.Length; } }

			[MethodImpl(MethodImplOptions.NoInlining)]
			public IDispatcherSlot GetSlot(int Index)
			{
				return slots[Index];
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public int GetIndexOfSlot(IDispatcherSlot Slot)
			{
				return Array.IndexOf(slots, Slot);
			}

			/// <summary>
			/// Builds a new read-only copy on each read, so a holder does not see later list
			/// changes.
			/// </summary>
			public ReadOnlyCollection<IServerInfo> PublicServersInfo { [MethodImpl(MethodImplOptions.NoInlining)] get { return GetServersList().ConvertAll(s => (IServerInfo)s).AsReadOnly(); } }

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal List<XDServerInfoObject> GetServersList()
			{
				return servers;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void SetServersList(List<XDServerInfoObject> value)
			{
				servers = value;
			}

			public event Action<ReadOnlyCollection<IServerInfo>> ServersInfoListChanged
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				add { serversInfoHandler += value; }
				[MethodImpl(MethodImplOptions.NoInlining)]
				remove { serversInfoHandler -= value; }
			}

			/// <summary>
			/// The setter clamps to at least 1000 ms at once; a connected slot takes the new period
			/// only at its next authorization, when OnAuth sets the timer interval.
			/// </summary>
			public int ConnectionControlTimeout { [MethodImpl(MethodImplOptions.NoInlining)] get { return connectionTimeout; } [MethodImpl(MethodImplOptions.NoInlining)] set { connectionTimeout = value; ValidateConfiguration(); } }

			public bool IsConnectionControl { [MethodImpl(MethodImplOptions.NoInlining)] get { return isConnectionControlEnabled; } [MethodImpl(MethodImplOptions.NoInlining)] set { isConnectionControlEnabled = value; } }

			public bool IsConnectAnalogServers { [MethodImpl(MethodImplOptions.NoInlining)] get { return isConnectAnalogEnabled; } [MethodImpl(MethodImplOptions.NoInlining)] set { isConnectAnalogEnabled = value; } }

			public bool TradingIsBlocked { [MethodImpl(MethodImplOptions.NoInlining)] get { return isTradingBlocked; } [MethodImpl(MethodImplOptions.NoInlining)] set { isTradingBlocked = value; } }

			public int MaxOrdersForSecurity { [MethodImpl(MethodImplOptions.NoInlining)] get { return maxOrders; } }

			public bool IsCryptoDispatcher { [MethodImpl(MethodImplOptions.NoInlining)] get { return true; } }

			/// <summary>
			/// Connects only slots whose AutoConnect flag is set. Connect returns at once for a
			/// slot that is connected, connecting, stopped by hand or without a server.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void AutoConnect()
			{
				foreach (XDDispatcherSlot slot in slots)
				{
					if (slot.AutoConnect)
					{
						slot.Connect();
					}
				}
			}

			/// <summary>
			/// Clears the login data of all slots and writes the settings file at once, so the
			/// cleared values persist.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void ResetLoginData()
			{
				foreach (XDDispatcherSlot slot in slots)
				{
					slot.Account = null;
					slot.Password = null;
					slot.SavePassword = false;
					slot.AutoConnect = false;
				}

				SaveSettings();
			}

			public bool IsRunning { [MethodImpl(MethodImplOptions.NoInlining)] get { return GetIsStarted() && !isStopping; } }

			public string ModuleName { [MethodImpl(MethodImplOptions.NoInlining)] get { return Resources.lcl_txt_Dispatcher_SettingsCenterName; } }

			public string ModuleID { [MethodImpl(MethodImplOptions.NoInlining)] get { return moduleKey; } }

			public Version Version { [MethodImpl(MethodImplOptions.NoInlining)] get { return GetType().Assembly.GetName().Version; } }

			/// <summary>
			/// Supplies the log used by LogMessage here and in the slots; until it is called,
			/// nothing is logged.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void AcceptApplication(IApplication app)
			{
				application = app;
				log = app.Log;
				isInitialized = true;
			}

			/// <summary>
			/// Does nothing when already started. Under moduleLock it subscribes to settings events
			/// and runs LoadAll, so servers and settings are in place before module receivers hear
			/// of the start. AutoConnect then uses the slots' saved flags and servers. Receivers
			/// are called outside the lock, from a copy of the list.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Start()
			{
				lock (moduleLock)
				{
					if (isStarted)
					{
						return;
					}

					SettingsCenter.ItemsChanged += OnSettingsItemsChanged;
					SettingsCenter.Loaded += OnSettingsLoaded;
					SettingsCenter.Saved += OnSettingsSaved;
					LoadAll();
					SetIsStarted(true);
				}

				LogMessage("started");
				foreach (IModuleEventsReceiver receiver in moduleReceivers.ToArray())
				{
					receiver.OnModuleStarted(this);
				}

				AutoConnect();
			}

			/// <summary>
			/// Does nothing when not started. While isStopping is set, IsRunning is false. Each
			/// slot is disconnected, which stops its reconnection, and its layers are destroyed,
			/// which removes them from the slot. Module receivers hear of the stop after the lock
			/// is released.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Stop()
			{
				lock (moduleLock)
				{
					if (!isStarted)
					{
						return;
					}

					isStopping = true;
					SettingsCenter.ItemsChanged -= OnSettingsItemsChanged;
					SettingsCenter.Loaded -= OnSettingsLoaded;
					SettingsCenter.Saved -= OnSettingsSaved;
					foreach (XDDispatcherSlot slot in slots)
					{
						slot.Disconnect();
						slot.ClearLayers();
					}

					SetIsStarted(false);
					isStopping = false;
				}

				LogMessage("stopped");
				foreach (IModuleEventsReceiver receiver in moduleReceivers.ToArray())
				{
					receiver.OnModuleStopped(this);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void AddModuleEventsReceiver(IModuleEventsReceiver EventsReceiver)
			{
				lock (moduleLock)
				{
					moduleReceivers.Add(EventsReceiver);
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void RemoveModuleEventsReceiver(IModuleEventsReceiver EventsReceiver)
			{
				lock (moduleLock)
				{
					moduleReceivers.Remove(EventsReceiver);
				}
			}

			/// <summary>
			/// Registers the dispatcher's settings item with SettingsCenter once, when the type is
			/// first used.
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
				LogMessage(items.Length + " settings items registered");
			}

			/// <summary>
			/// Switches the settings file to the folder of the loaded archive and reloads from it;
			/// later saves also go to that folder.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void OnSettingsLoaded(object sender, SettingArchiveEventArgs e)
			{
				settingsFileName = Path.Combine(e.Folder, SettingKey + ".txt");
				LoadSettings();
			}

			/// <summary>
			/// Switches the settings file to the archive folder being saved and writes the current
			/// values there.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void OnSettingsSaved(object sender, SettingArchiveEventArgs e)
			{
				settingsFileName = Path.Combine(e.Folder, SettingKey + ".txt");
				SaveSettings();
			}

			/// <summary>
			/// Sets defaults before any settings are loaded: 10000 ms connection control, control
			/// enabled, ten orders per security, and three fresh slots. The archive folder is
			/// created here so the server cache and settings file have a place.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public XDDispatcher(byte[] sign)
			{
				archivePath = SettingsCenter.Folder;
				Directory.CreateDirectory(archivePath);
				serversFilePath = Path.Combine(archivePath, "xd_servers.dat");
				settingsFileName = Path.Combine(archivePath, SettingKey + ".txt");
				connectionTimeout = 10000;
				isConnectionControlEnabled = true;
				maxOrders = 10;
				slots = new XDDispatcherSlot[3];
				for (int i = 0; i < slots.Length; i++)
				{
					AttachSlot(new XDDispatcherSlot(this));
				}
			}
		}

		private struct TimedEntry
		{
			public int index;

			public DateTime timestamp;

			public long id;
		}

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
