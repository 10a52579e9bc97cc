// Stand-in for the servers that the dispatcher plug-in talks to: the dealing server and the address
// service, in one console program, each on its own port of the address given on the command line.
// Users, contracts and the server list come from the files in data/; sessions, order books,
// orders, positions and trades are its own state, and every answer is computed from them.
// Typing "drop" closes every connection, as a lost network would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ProtoBuf;
using QUATALOR.Services.Address;
using XProtocol;
using BinaryReader = XProtocol.Stream.BinaryReader;
using BinaryWriter = XProtocol.Stream.BinaryWriter;

class User
{
    public string Login, Password, SubAccount, Wallet, Currency, LogLevel;
    public string[] SubAccounts, Wallets, Currencies;
    public decimal Balance, Pool, Cash;
    public bool PureExchange;
}

class Contract
{
    public string Name, Description, Currency;
    public (double From, double Step)[] Steps;
    public double Open, PreviousClose, Last;
    public decimal Deposit;
    public double Lower => Math.Round(PreviousClose * 0.9, 8);
    public double Upper => Math.Round(PreviousClose * 1.1, 8);
}

class Order
{
    public long Id;
    public User Owner;
    public string Security;
    public bool Buy;
    public double Price;
    public decimal Amount, Remain;
}

class StopOrder
{
    public int Id, ThrowRange;
    public User Owner;
    public string Security;
    public double Price;
    public decimal Amount;
    public byte Direction, Type, Method;
}

class Trade
{
    public string Security;
    public DateTime Time;
    public double Price;
    public decimal Amount;
}

class Session : IOutput
{
    public readonly TcpClient Client;
    public readonly HashSet<string> Layers = new HashSet<string>();
    public User User;
    public int Id;

    public Session(TcpClient client, int id) { Client = client; Id = id; }
    public int HeaderSize => Frame.HeaderSize;
    public int MaxOptimalSendSize => 64 * 1024;

    public void Send(byte[] data, int offset, int count)
    {
        lock (this)
        {
            try { Client.GetStream().Write(data, offset, count); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
        }
    }

    public void Write(FrameKind kind, Action<BinaryWriter> write)
    {
        var writer = new BinaryWriter(this, kind);
        write(writer);
        writer.Flush();
    }
}

static class Program
{
    static readonly object state = new object();
    static readonly List<Session> sessions = new List<Session>();
    static readonly List<Order> book = new List<Order>();
    static readonly List<StopOrder> stops = new List<StopOrder>();
    static readonly List<Trade> trades = new List<Trade>();
    static readonly Dictionary<(User, string), (decimal Amount, double Price)> positions = new Dictionary<(User, string), (decimal, double)>();
    static Dictionary<string, User> users;
    static Dictionary<string, Contract> contracts;
    static Dictionary<string, string> settings;
    static string dataFolder, host;
    static int dealingPort, lastSession, lastStop;
    static long lastId;

    static string[] LogLevels => settings["LogLevels"].Split('|');
    static int[] Timeframes => settings["Timeframes"].Split('|').Select(int.Parse).ToArray();

    static IEnumerable<string[]> Rows(string file) =>
        File.ReadAllLines(Path.Combine(dataFolder, file)).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split(';'));

    static void Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        host = args.Length > 0 ? args[0] : "127.0.0.1";
        dataFolder = args.Length > 3 ? args[3] : Path.Combine(AppContext.BaseDirectory, "data");
        settings = File.ReadAllLines(Path.Combine(dataFolder, "server.txt")).Where(l => l.Contains('='))
            .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        users = Rows("users.txt").ToDictionary(f => f[0], f => new User
        {
            Login = f[0], Password = f[1], Balance = decimal.Parse(f[2]), SubAccounts = f[3].Split('|'), Wallets = f[4].Split('|'),
            Currencies = f[5].Split('|'), PureExchange = f[6] == "True", SubAccount = f[3].Split('|')[0], Wallet = f[4].Split('|')[0],
            Currency = f[5].Split('|')[0], LogLevel = LogLevels[0],
        });
        contracts = Rows("contracts.txt").ToDictionary(f => f[0], f => new Contract
        {
            Name = f[0], Description = f[1], Currency = f[2], Open = double.Parse(f[4]), PreviousClose = double.Parse(f[5]), Deposit = decimal.Parse(f[6]),
            Steps = f[3].Split('|').Select(s => s.Split(':')).Select(s => (double.Parse(s[0]), double.Parse(s[1]))).ToArray(),
        });
        foreach (string[] f in Rows("contracts.txt"))
            foreach (string[] level in f[7].Split('|').Select(l => l.Split(':')))
            {
                decimal amount = decimal.Parse(level[1]);
                book.Add(new Order { Id = ++lastId, Security = f[0], Buy = amount > 0, Price = double.Parse(level[0]), Amount = Math.Abs(amount), Remain = Math.Abs(amount) });
            }

        TcpListener dealing = Listen(args.Length > 1 ? int.Parse(args[1]) : 7001), address = Listen(args.Length > 2 ? int.Parse(args[2]) : 7000);
        dealingPort = ((IPEndPoint)dealing.LocalEndpoint).Port;
        Console.WriteLine($"dealing server on {host}:{dealingPort}");
        Console.WriteLine($"address service on {host}:{((IPEndPoint)address.LocalEndpoint).Port}");
        new Thread(() => Accept(dealing, Serve)) { IsBackground = true }.Start();
        new Thread(() => Accept(address, ServeAddresses)) { IsBackground = true }.Start();
        for (string line; (line = Console.ReadLine()) != null;)
        {
            if (line.Trim() == "drop")
            {
                lock (state) sessions.ForEach(s => s.Client.Close());
                Console.WriteLine("dropped every connection");
            }
        }

        Thread.Sleep(Timeout.Infinite);
    }

    static TcpListener Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Parse(host), port);
        listener.Start();
        return listener;
    }

    static void Accept(TcpListener listener, Action<TcpClient> serve)
    {
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => serve(client)) { IsBackground = true }.Start();
        }
    }

    static void ServeAddresses(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                for (req_addresses_msg req; (req = Serializer.DeserializeWithLengthPrefix<req_addresses_msg>(stream, PrefixStyle.Base128)) != null;)
                {
                    string[][] rows = Rows("servers.txt").ToArray();
                    string Here(string value, string own) => value == "*" ? own : value;
                    Serializer.SerializeWithLengthPrefix(stream, new rsp_addresses_msg
                    {
                        Id = req.Id,
                        EndPoints = rows.Where(f => f.Length == 7).Select(f => new addressinfo_msg
                        {
                            TypeCode = f[0], GroupCode = f[1], GroupName = f[2], UniqueId = f[3], Alias = f[4],
                            ServiceIP = Here(f[5], host), ServicePort = int.Parse(Here(f[6], dealingPort.ToString())),
                        }).ToArray(),
                        ClientSettings = rows.Where(f => f[0] == "client").Select(f => new clientsetting_msg { Name = f[1], Value = f[2] }).ToArray(),
                        GroupSettings = rows.Where(f => f[0] == "group").Select(f => new groupsetting_msg { GroupCode = f[1], Name = f[2], Value = f[3] }).ToArray(),
                    }, PrefixStyle.Base128);
                }
            }
            catch (Exception e) when (e is IOException || e is ProtoException) { }
        }
    }

    static void Serve(TcpClient client)
    {
        Session session;
        lock (state) sessions.Add(session = new Session(client, ++lastSession));
        var header = new byte[Frame.HeaderSize];
        try
        {
            while (Frame.Read(client.GetStream(), header, out FrameKind kind, out byte[] payload))
                lock (state) Handle(session, kind, new BinaryReader(new MemoryStream(payload)));
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
        lock (state) sessions.Remove(session);
        client.Close();
    }

    static void Handle(Session s, FrameKind kind, BinaryReader r)
    {
        if (kind == FrameKind.Auth)
        {
            string login = r.ReadString(), password = r.ReadString();
            if (!users.TryGetValue(login, out User user) || user.Password != password)
            {
                s.Write(FrameKind.AuthResponse, w => { w.Write(false); w.Write(""); w.Write("wrong login or password"); });
                return;
            }

            s.User = user;
            Welcome(s);
            return;
        }

        if (s.User == null)
        {
            s.Write(FrameKind.ErrorMessage, w => w.Write("not authorized"));
            return;
        }

        switch (kind)
        {
            case FrameKind.Ping: s.Write(FrameKind.Heartbeat, w => w.Write(DateTime.UtcNow)); break;
            case FrameKind.Contracts: SendContracts(s); break;
            case FrameKind.Layers: SetLayers(s, Enumerable.Range(0, r.ReadInt32()).Select(i => r.ReadString()).ToArray()); break;
            case FrameKind.Order: OrderOperation(s, r); break;
            case FrameKind.Settings: ChangeSetting(s, r.ReadString(), r.ReadString()); break;
            case FrameKind.History: History(s, r); break;
            case FrameKind.Command: Command(s, r.ReadString(), r.ReadString(), r.ReadString()); break;
        }
    }

    static void WriteList(Session s, FrameKind kind, IList<string> items) => s.Write(kind, w =>
    {
        w.Write(items.Count);
        foreach (string item in items) w.Write(item);
    });

    static void Welcome(Session s)
    {
        User u = s.User;
        s.Write(FrameKind.AuthResponse, w => { w.Write(true); w.Write(u.Login); w.Write(""); });
        s.Write(FrameKind.SessionInfo, w =>
        {
            w.Write(DateTime.UtcNow);
            w.Write((byte)1);
            w.Write(s.Id);
            w.Write(int.Parse(settings["Features"]));
            w.Write((byte)0);
            w.Write(Timeframes.Length);
            foreach (int tf in Timeframes) w.Write(tf);
        });
        WriteList(s, FrameKind.SubAccounts, u.SubAccounts);
        WriteList(s, FrameKind.WalletList, u.Wallets);
        WriteList(s, FrameKind.CurrencyList, u.Currencies);
        WriteList(s, FrameKind.LogLevels, LogLevels);
        SendSettings(s);
        s.Write(FrameKind.DisplayData, w => w.Write(settings["Display"]));
        s.Write(FrameKind.MiscData, w => { w.Write(2); w.Write("balance"); w.Write(u.Balance.ToString()); w.Write("money pool"); w.Write(u.Pool.ToString()); });
        s.Write(FrameKind.Footer, w => w.Write(sessions.Count(x => x.User != null) + " sessions online"));
        SendTopProfiters(s);
    }

    static void SendSettings(Session s) => s.Write(FrameKind.SettingsData, w =>
    {
        var pairs = new[] { ("SubAccount", s.User.SubAccount), ("Wallet", s.User.Wallet), ("Currency", s.User.Currency), ("LogLevel", s.User.LogLevel), ("PureExchange", s.User.PureExchange.ToString()) };
        w.Write(pairs.Length);
        foreach ((string name, string value) in pairs) { w.Write(name); w.Write(value); }
    });

    static void ChangeSetting(Session s, string name, string value)
    {
        User u = s.User;
        string[] offered = name == "SubAccount" ? u.SubAccounts : name == "Wallet" ? u.Wallets : name == "Currency" ? u.Currencies : name == "LogLevel" ? LogLevels : new string[0];
        if (!offered.Contains(value))
        {
            s.Write(FrameKind.ErrorMessage, w => w.Write($"{name} '{value}' is not offered"));
            return;
        }

        if (name == "SubAccount") u.SubAccount = value;
        else if (name == "Wallet") u.Wallet = value;
        else if (name == "Currency") u.Currency = value;
        else u.LogLevel = value;
        SendSettings(s);
    }

    /// <summary>A whole number goes as Int32 (form 1), any other as Double (form 0).</summary>
    static void WriteNumber(BinaryWriter w, double value)
    {
        bool whole = value == Math.Floor(value) && Math.Abs(value) < int.MaxValue;
        w.Write((byte)(whole ? 1 : 0));
        if (whole) w.Write((int)value); else w.Write(value);
    }

    static void SendContracts(Session s) => s.Write(FrameKind.ContractsList, w =>
    {
        w.Write(contracts.Count);
        foreach (Contract c in contracts.Values)
        {
            w.Write(c.Name);
            w.Write(c.Description);
            w.Write(c.Currency);
            w.Write(c.Steps.Length);
            foreach ((double from, double step) in c.Steps) { WriteNumber(w, from); WriteNumber(w, step); }
        }
    });

    static void WriteBook(BinaryWriter w, string security)
    {
        var levels = book.Where(o => o.Security == security).GroupBy(o => (o.Price, o.Buy)).ToList();
        w.Write(security);
        w.Write(levels.Count);
        foreach (var level in levels) { w.Write(level.Key.Price); w.Write(level.Sum(o => o.Remain) * (level.Key.Buy ? 1 : -1)); }
    }

    static void SetLayers(Session s, string[] names)
    {
        string[] added = names.Where(n => contracts.ContainsKey(n) && !s.Layers.Contains(n)).ToArray();
        s.Layers.Clear();
        s.Layers.UnionWith(names.Where(contracts.ContainsKey));
        WriteList(s, FrameKind.LayersList, s.Layers.ToArray());
        s.Write(FrameKind.QuotesUpdate, w => { w.Write(added.Length); foreach (string name in added) WriteBook(w, name); });
        foreach (Contract c in added.Select(n => contracts[n]))
        {
            s.Write(FrameKind.InfoUpdate, w => { w.Write(c.Name); w.Write(c.Deposit); w.Write(c.Deposit); w.Write(c.Lower); w.Write(c.Upper); w.Write(c.Open); w.Write(c.PreviousClose); });
            if (positions.ContainsKey((s.User, c.Name))) SendPosition(s.User, c.Name);
        }

        Order[] mine = book.Where(o => o.Owner == s.User && s.Layers.Contains(o.Security)).ToArray();
        s.Write(FrameKind.ReplicationData, w =>
        {
            w.Write(mine.Length);
            foreach (Order o in mine) { w.Write(o.Security); w.Write(o.Id); w.Write((byte)(o.Buy ? 0 : 1)); w.Write(o.Remain); w.Write(o.Price); }
        });
    }

    static void ToUser(User user, FrameKind kind, Action<BinaryWriter> write) => sessions.Where(s => s.User == user).ToList().ForEach(s => s.Write(kind, write));

    static void ToSubscribers(string security, FrameKind kind, Action<BinaryWriter> write) => sessions.Where(s => s.Layers.Contains(security)).ToList().ForEach(s => s.Write(kind, write));

    static void Reply(Session s, byte operation, int index, string security, long id, string refusal, StopOrder stop = null, byte stopState = 0)
    {
        Action<BinaryWriter> write = w =>
        {
            w.Write(operation); w.Write(index); w.Write(security); w.Write(refusal == null); w.Write(id);
            if (refusal != null) w.Write(refusal);
            if (operation < 3) return;
            w.Write(stop.Price); w.Write(stop.Amount); w.Write(stop.Direction); w.Write(stop.Type); w.Write(stop.Method); w.Write(stop.ThrowRange); w.Write(stopState);
        };
        if (s != null) s.Write(FrameKind.OrderReply, write); else ToUser(stop.Owner, FrameKind.OrderReply, write);
    }

    static double Step(Contract c, double price) => c.Steps.Where(s => price >= s.From).Select(s => s.Step).LastOrDefault();

    static void OrderOperation(Session s, BinaryReader r)
    {
        byte operation = r.ReadByte();
        int index = r.ReadInt32();
        string security = r.ReadString();
        contracts.TryGetValue(security, out Contract c);
        if (operation == 1)
        {
            bool buy = r.ReadByte() == 0;
            double price = r.ReadDouble();
            decimal amount = r.ReadDecimal();
            bool immediateOrCancel = (r.ReadInt32() & 1) != 0;
            string refusal = c == null ? "unknown contract" : amount <= 0 ? "the amount must be positive" : price < c.Lower || price > c.Upper ? "the price is outside the limits" : null;
            var order = new Order { Id = refusal == null ? ++lastId : 0, Owner = s.User, Security = security, Buy = buy, Price = price, Amount = amount, Remain = amount };
            Reply(s, 1, index, security, order.Id, refusal);
            if (refusal == null) Place(order, immediateOrCancel);
        }
        else if (operation == 2)
        {
            long id = r.ReadInt64();
            Order order = book.Find(o => o.Id == id && o.Owner == s.User && o.Security == security);
            Reply(s, 2, index, security, id, order == null ? "no such active order" : null);
            if (order == null) return;
            book.Remove(order);
            SendOrderState(order, 3);
            ToSubscribers(security, FrameKind.StockUpdate, w => WriteBook(w, security));
        }
        else if (operation == 3)
        {
            var stop = new StopOrder { Owner = s.User, Security = security, Price = r.ReadDouble(), Amount = r.ReadDecimal(), Direction = r.ReadByte(), Type = r.ReadByte(), Method = r.ReadByte(), ThrowRange = r.ReadInt32() };
            string refusal = c == null ? "unknown contract" : stop.Amount <= 0 ? "the amount must be positive" : null;
            if (refusal == null)
            {
                stop.Id = ++lastStop;
                stops.Add(stop);
            }

            Reply(s, 3, index, security, stop.Id, refusal, stop, (byte)(refusal == null ? 0 : 3));
        }
        else
        {
            r.ReadByte();
            StopOrder stop = stops.Find(o => o.Id == index && o.Owner == s.User && o.Security == security);
            stops.Remove(stop);
            Reply(s, 4, index, security, index, stop == null ? "no such stop order" : null, stop ?? new StopOrder(), (byte)(stop == null ? 3 : 2));
        }
    }

    static void SendOrderState(Order o, byte state) => ToUser(o.Owner, FrameKind.OrdersUpdate, w =>
    {
        w.Write(o.Security); w.Write(o.Id); w.Write((byte)(o.Buy ? 0 : 1)); w.Write(state); w.Write(o.Price); w.Write(o.Amount); w.Write(o.Remain); w.Write(DateTime.UtcNow);
    });

    static void SendPosition(User user, string security)
    {
        (decimal amount, double price) = positions[(user, security)];
        decimal margin = (decimal)(contracts[security].Last - price) * amount;
        ToUser(user, FrameKind.PortfolioUpdate, w => { w.Write(security); w.Write(amount); w.Write(price); w.Write(margin); w.Write(0m); });
    }

    /// <summary>Trades the order against the best opposite prices it crosses; the rest rests in
    /// the book unless it is immediate-or-cancel.</summary>
    static void Place(Order order, bool immediateOrCancel)
    {
        bool traded = false;
        while (order.Remain > 0)
        {
            Order best = book.Where(o => o.Security == order.Security && o.Buy != order.Buy && (order.Buy ? o.Price <= order.Price : o.Price >= order.Price))
                .OrderBy(o => order.Buy ? o.Price : -o.Price).ThenBy(o => o.Id).FirstOrDefault();
            if (best == null) break;
            decimal amount = Math.Min(order.Remain, best.Remain);
            order.Remain -= amount;
            best.Remain -= amount;
            if (best.Remain == 0) book.Remove(best);
            Fill(order, best, amount, best.Price);
            traded = true;
        }

        if (order.Remain > 0 && !immediateOrCancel) book.Add(order);
        SendOrderState(order, (byte)(order.Remain == 0 ? 2 : immediateOrCancel ? 3 : order.Remain < order.Amount ? 1 : 0));
        ToSubscribers(order.Security, FrameKind.StockUpdate, w => WriteBook(w, order.Security));
        if (!traded) return;
        sessions.Where(s => s.User != null).ToList().ForEach(SendTopProfiters);
        TriggerStops(order.Security);
    }

    static void Fill(Order taker, Order maker, decimal amount, double price)
    {
        var trade = new Trade { Security = taker.Security, Time = DateTime.UtcNow, Price = price, Amount = taker.Buy ? amount : -amount };
        trades.Add(trade);
        contracts[trade.Security].Last = price;
        long tradeId = ++lastId;
        foreach (Order o in new[] { taker, maker }.Where(o => o.Owner != null))
        {
            decimal signed = o.Buy ? amount : -amount;
            positions.TryGetValue((o.Owner, o.Security), out var position);
            decimal total = position.Amount + signed;
            double average = total == 0 ? 0 : position.Amount == 0 || Math.Sign(position.Amount) == Math.Sign(signed)
                ? (double)((position.Amount * (decimal)position.Price + signed * (decimal)price) / total)
                : Math.Sign(total) == Math.Sign(position.Amount) ? position.Price : price;
            positions[(o.Owner, o.Security)] = (total, average);
            o.Owner.Cash -= signed * (decimal)price;
            ToUser(o.Owner, FrameKind.TradesUpdate, w => { w.Write(o.Security); w.Write(tradeId); w.Write(o.Id); w.Write(price); w.Write(signed); w.Write(trade.Time); });
            SendPosition(o.Owner, o.Security);
            if (o == maker) SendOrderState(maker, (byte)(maker.Remain == 0 ? 2 : 1));
        }

        ToSubscribers(trade.Security, FrameKind.TickData, w => { w.Write(trade.Security); w.Write(trade.Time); w.Write(price); w.Write(trade.Amount); });
    }

    /// <summary>A stop loss to buy and a take profit to sell wait for the price to rise to theirs;
    /// the other two for it to fall. A triggered stop becomes an order.</summary>
    static void TriggerStops(string security)
    {
        Contract c = contracts[security];
        foreach (StopOrder stop in stops.Where(o => o.Security == security && ((o.Direction == 0) == (o.Type == 0) ? c.Last >= o.Price : c.Last <= o.Price)).ToList())
        {
            stops.Remove(stop);
            Reply(null, 3, 0, security, stop.Id, null, stop, 1);
            bool buy = stop.Direction == 0;
            double price = stop.Method == 0 ? (buy ? c.Upper : c.Lower) : stop.Price + (buy ? 1 : -1) * stop.ThrowRange * Step(c, stop.Price);
            Place(new Order { Id = ++lastId, Owner = stop.Owner, Security = security, Buy = buy, Price = price, Amount = stop.Amount, Remain = stop.Amount }, stop.Method == 0);
        }
    }

    static void SendTopProfiters(Session s)
    {
        var top = users.Values.Select(u => (u.Login, Profit: u.Cash + positions.Where(p => p.Key.Item1 == u).Sum(p => p.Value.Amount * (decimal)contracts[p.Key.Item2].Last)))
            .OrderByDescending(t => t.Profit).Take(3).ToArray();
        s.Write(FrameKind.TopProfiters, w => { w.Write(top.Length); foreach ((string login, decimal profit) in top) { w.Write(login); w.Write(profit); } });
    }

    static void Command(Session s, string command, string first, string second)
    {
        User u = s.User;
        bool ok;
        string text;
        if (command == "passwd")
        {
            ok = first == u.Password && second.Length > 0;
            if (ok) u.Password = second;
            text = ok ? "password changed" : "the current password is wrong or the new one empty";
        }
        else if (command == "pool")
        {
            ok = int.TryParse(first, out int sum) && sum > 0 && sum <= u.Balance;
            if (ok) { u.Balance -= sum; u.Pool += sum; }
            text = $"balance {u.Balance}, money pool {u.Pool}";
            s.Write(FrameKind.StatusUpdate, w => w.Write(text));
        }
        else if (command == "reset")
        {
            foreach ((User, string) key in positions.Keys.Where(k => k.Item1 == u).ToList())
            {
                positions[key] = (0m, 0.0);
                SendPosition(u, key.Item2);
            }

            (ok, text) = (true, "portfolio reset");
        }
        else
        {
            (ok, text) = (false, "unknown command");
        }

        s.Write(FrameKind.CommandResult, w => { w.Write(command); w.Write(ok); w.Write(text); });
    }

    static void History(Session s, BinaryReader r)
    {
        int id = r.ReadInt32();
        byte kind = r.ReadByte();
        string security = r.ReadString();
        int seconds = r.ReadInt32();
        DateTime start = r.ReadDateTime(), end = r.ReadDateTime();
        bool ok = Timeframes.Contains(seconds) && contracts.ContainsKey(security);
        long bar = TimeSpan.FromSeconds(seconds).Ticks;
        var bars = trades.Where(t => ok && t.Security == security && t.Time >= start && t.Time <= end)
            .GroupBy(t => new DateTime(t.Time.Ticks - t.Time.Ticks % bar, DateTimeKind.Utc)).OrderBy(g => g.Key).ToList();
        s.Write(FrameKind.HistoryData, w =>
        {
            w.Write(id); w.Write(kind); w.Write(security); w.Write(seconds); w.Write(ok);
            if (kind == 0)
            {
                w.Write(bars.Count);
                foreach (var g in bars)
                {
                    w.Write(g.Key); w.Write(g.First().Price); w.Write(g.Max(t => t.Price)); w.Write(g.Min(t => t.Price)); w.Write(g.Last().Price); w.Write(g.Sum(t => Math.Abs(t.Amount)));
                }

                return;
            }

            var clusters = bars.SelectMany(g => g.GroupBy(t => t.Price).OrderBy(p => p.Key).Select(p => (g.Key, p.Key, p.Sum(t => Math.Abs(t.Amount))))).ToList();
            w.Write(clusters.Count);
            foreach ((DateTime time, double price, decimal volume) in clusters) { w.Write(time); w.Write(price); w.Write(volume); }
        });
    }
}
