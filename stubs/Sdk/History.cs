// Stand-in for QUATALOR.Client.History: the history types that the dispatcher names.
using System;

namespace QUATALOR.Client.History
{
    /// <summary>Length of a history bar in minutes.</summary>
    public enum TimeFrame { Minute1 = 1, Minute5 = 5, Minute15 = 15, Hour1 = 60, Day1 = 1440 }

    public class Candle
    {
        public DateTime Time;
        public double Open, High, Low, Close;
        public decimal Volume;
    }

    /// <summary>Volume traded at one price within one bar.</summary>
    public class Cluster
    {
        public DateTime Time;
        public double Price;
        public decimal Volume;
    }

    public class HistoryClientManager
    {
        public interface IHistoryClient
        {
            void OnCandlesReceived(int id, string security, TimeFrame tf, Candle[] data);
            void OnClustersReceived(int id, string security, TimeFrame tf, Cluster[] data);
            void OnRequestFinished(int id, bool success);
        }
    }
}
