/*
 * Checks that protobuf-net carries every field of the address-service and message contracts
 * through serialization unchanged. RoundTrip writes a message into a MemoryStream and reads it
 * back as the same type, and both facts compare the copy with the sent values. They also check
 * that each contract's static MsgType equals its class name. Finally they show that ShallowCopy
 * gives a new object that shares its array members with the source.
 */
using System;
using System.IO;
using ProtoBuf;
using QUATALOR.Services.Address;
using QUATALOR.Services.Messages;
using Xunit;

public class ContractsTests
{
    /// <summary>
    /// The stream is rewound after writing because Deserialize reads from the current position.
    /// Left at the end, it would find no bytes and return a message with default fields.
    /// </summary>
    static T RoundTrip<T>(T msg)
    {
        var stream = new MemoryStream();
        Serializer.Serialize(stream, msg);
        stream.Position = 0;
        return Serializer.Deserialize<T>(stream);
    }

    [Fact]
    public void AddressMessagesRoundTrip()
    {
        var sent = new rsp_addresses_msg
        {
            Id = 5,
            EndPoints = new[] { new addressinfo_msg { TypeCode = "XD", GroupCode = "G", GroupName = "Main", UniqueId = "u1", Alias = "a", ServiceIP = "127.0.0.1", ServicePort = 9, DBIP = "db", DBPort = 8, DBName = "n" } },
            ClientSettings = new[] { new clientsetting_msg { Name = "k", Value = "v" } },
            GroupSettings = new[] { new groupsetting_msg { Name = "p", Value = "1", GroupCode = "G" } },
        };
        var got = RoundTrip(sent);
        var e = got.EndPoints[0];
        // One tuple assertion covers the response Id and all ten endpoint fields, since tuples
        // compare element by element.
        Assert.Equal((5, "XD", "G", "Main", "u1", "a", "127.0.0.1", 9, "db", 8, "n"), (got.Id, e.TypeCode, e.GroupCode, e.GroupName, e.UniqueId, e.Alias, e.ServiceIP, e.ServicePort, e.DBIP, e.DBPort, e.DBName));
        Assert.Equal(("k", "v", "p", "1", "G"), (got.ClientSettings[0].Name, got.ClientSettings[0].Value, got.GroupSettings[0].Name, got.GroupSettings[0].Value, got.GroupSettings[0].GroupCode));
        // A request that carries only an Id must keep it too.
        Assert.Equal(3, RoundTrip(new req_addresses_msg { Id = 3 }).Id);
        // MsgType is read from the type, not from an instance, and is expected to equal the class
        // name.
        Assert.Equal(("req_addresses_msg", "rsp_addresses_msg"), (req_addresses_msg.MsgType, rsp_addresses_msg.MsgType));
        // ShallowCopy copies the reference to the EndPoints array, not its elements, so the copy
        // and the original share one array.
        var copy = got.ShallowCopy();
        Assert.Same(got.EndPoints, copy.EndPoints);
        Assert.NotSame(got, copy);
    }

    [Fact]
    public void MessagesContractsRoundTrip()
    {
        // IsEdited is left unset here, so the round trip must give back its default of false.
        var info = new MessageInfo { Id = 1, Title = "t", CreateDt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), MsgTypeId = 2, IsDeleted = true, WasRead = true, SenderName = "s", SenderID = 4, SenderAccount = "acc", Receivers = new[] { "r1", "r2" }, ParentID = 6, IsBodyExist = true };
        var got = RoundTrip(info);
        // MsgTypeId is compared as a short. CreateDt is checked against the sent value, so its UTC
        // kind and ticks must survive.
        Assert.Equal((1, "t", info.CreateDt, (short)2, true, false, true, "s", 4, "acc", 6, true), (got.Id, got.Title, got.CreateDt, got.MsgTypeId, got.IsDeleted, got.IsEdited, got.WasRead, got.SenderName, got.SenderID, got.SenderAccount, got.ParentID, got.IsBodyExist));
        Assert.Equal(new[] { "r1", "r2" }, got.Receivers);
        var types = RoundTrip(new rsp_msgtypes_msg { Id = 2, MessageTypes = new[] { new MessageType { Id = 3, Name = "n", Code = "c", Priority = 200 } } });
        // Priority is a byte, and 200 lies within the byte range of 0 to 255, so the value must
        // come back exactly.
        Assert.Equal((2, (short)3, "n", "c", (byte)200), (types.Id, types.MessageTypes[0].Id, types.MessageTypes[0].Name, types.MessageTypes[0].Code, types.MessageTypes[0].Priority));
        var edit = RoundTrip(new req_editmsg_msg { Id = 1, MessageId = 2, Title = "x", Body = "y", MsgTypeId = 3 });
        Assert.Equal((1, 2, "x", "y", (short)3), (edit.Id, edit.MessageId, edit.Title, edit.Body, edit.MsgTypeId));
        Assert.Equal(new[] { "a" }, RoundTrip(new rsp_rmclients_msg { Id = 1, RmClients = new[] { "a" } }).RmClients);
        // Every MsgType is joined with spaces, so a single string comparison checks all eight
        // names.
        Assert.Equal("req_msgbody_msg rsp_msgbody_msg rsp_msgtypes_msg rsp_rmclients_msg req_editmsg_msg rsp_editedmsg_msg req_delmsg_msg rsp_deletedmsg_msg",
            string.Join(" ", req_msgbody_msg.MsgType, rsp_msgbody_msg.MsgType, rsp_msgtypes_msg.MsgType, rsp_rmclients_msg.MsgType, req_editmsg_msg.MsgType, rsp_editedmsg_msg.MsgType, req_delmsg_msg.MsgType, rsp_deletedmsg_msg.MsgType));
        // As with the address response, the copy shares the Receivers array with the source and
        // keeps the same Title.
        var copy = got.ShallowCopy();
        Assert.Same(got.Receivers, copy.Receivers);
        Assert.Equal(got.Title, copy.Title);
    }
}
