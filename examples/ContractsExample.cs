/*
 * Shows that the address-service and message contracts survive a protobuf round trip. RoundTrip
 * writes a message into a memory stream and reads it back as a new object of the same type. Run
 * builds three messages (an address reply with two endpoints and one group setting, a message-type
 * reply, and a message info) and prints the copies' fields, so a field that fails to round-trip
 * prints as empty or zero.
 */
using System;
using System.IO;
using ProtoBuf;
using QUATALOR.Services.Address;
using QUATALOR.Services.Messages;

static class ContractsExample
{
    static T RoundTrip<T>(T msg)
    {
        var stream = new MemoryStream();
        Serializer.Serialize(stream, msg);
        // Writing leaves the position at the end of the data, so without this rewind the read
        // would find nothing and return an empty message.
        stream.Position = 0;
        return Serializer.Deserialize<T>(stream);
    }

    public static void Run()
    {
        var addresses = RoundTrip(new rsp_addresses_msg
        {
            Id = 7,
            EndPoints = new[]
            {
                new addressinfo_msg { TypeCode = "XD", GroupCode = "G1", GroupName = "Main", UniqueId = "xd-1", ServiceIP = "127.0.0.1", ServicePort = 5001 },
                new addressinfo_msg { TypeCode = "XD", GroupCode = "G1", GroupName = "Main", UniqueId = "xd-2", ServiceIP = "127.0.0.1", ServicePort = 5002 },
            },
            GroupSettings = new[] { new groupsetting_msg { Name = "ping", Value = "30", GroupCode = "G1" } },
        });
        // MsgType is read from the type itself, not from the copy, so it does not depend on the
        // round trip.
        Console.WriteLine($"{rsp_addresses_msg.MsgType} #{addresses.Id}");
        foreach (var e in addresses.EndPoints)
            Console.WriteLine($"  {e.UniqueId} {e.GroupName} {e.ServiceIP}:{e.ServicePort}");
        foreach (var g in addresses.GroupSettings)
            Console.WriteLine($"  setting {g.GroupCode}.{g.Name}={g.Value}");

        var types = RoundTrip(new rsp_msgtypes_msg
        {
            Id = 3,
            MessageTypes = new[]
            {
                new MessageType { Id = 1, Name = "News", Code = "N", Priority = 1 },
                new MessageType { Id = 2, Name = "Alert", Code = "A", Priority = 9 },
            },
        });
        Console.WriteLine($"{rsp_msgtypes_msg.MsgType} #{types.Id}");
        foreach (var t in types.MessageTypes)
            Console.WriteLine($"  type {t.Id} {t.Code} {t.Name} priority {t.Priority}");

        // CreateDt is set with DateTimeKind.Utc, and Receivers carries a two-name array to check
        // that repeated strings survive the trip.
        var info = RoundTrip(new MessageInfo { Id = 11, Title = "Maintenance", CreateDt = new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc), MsgTypeId = 2, SenderName = "desk", SenderID = 4, Receivers = new[] { "alice", "bob" } });
        // The "u" format prints the time in universal sortable form, and string.Join lists the
        // receivers with commas.
        Console.WriteLine($"MessageInfo #{info.Id} '{info.Title}' {info.CreateDt:u} from {info.SenderName} to {string.Join(", ", info.Receivers)}");
    }
}
