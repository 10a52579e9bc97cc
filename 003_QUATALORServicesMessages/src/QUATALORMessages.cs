/*
 * Defines protobuf-net wire contracts for message requests and responses, covering message bodies,
 * edits, deletes, message type lists and string lists of clients. Each struct is a value type
 * whose ProtoMember tags fix the field order on the wire. Id always sits at tag 1. Every member is
 * marked required. The static MsgType gives each struct's own name without being serialized.
 */
#pragma warning disable CS0612, CS1591, CS3021, IDE1006
namespace QUATALOR.Services.Messages
{

    [global::ProtoBuf.ProtoContract()]
    public struct req_msgbody_msg
    {

        /// <summary>
        /// Tags, not property names, identify fields on the wire, so renumbering a member breaks
        /// decoding with peers that use the old numbers. IsRequired makes protobuf-net write the
        /// field even when it holds its default, so an Id of 0 is still sent.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
        public int Id { get; set; }

        [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
        public int MessageId { get; set; }

        /// <summary>
        /// Static, so protobuf-net never serializes it; it gives the message's own name, as the
        /// address messages' MsgType does.
        /// </summary>
        public static string MsgType { get; } = nameof(req_msgbody_msg);
    }

    [global::ProtoBuf.ProtoContract()]
    public struct rsp_msgbody_msg
    {

        [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
        public int Id { get; set; }

        [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
        public string MessageBody { get; set; }

        /// <summary>
        /// This reply names the message id MsgId at tag 3, while the request names it MessageId at
        /// tag 2. Only the tag number matters when decoding.
        /// </summary>
        [global::ProtoBuf.ProtoMember(3, IsRequired = true)]
        public int MsgId { get; set; }

        public static string MsgType { get; } = nameof(rsp_msgbody_msg);
    }

    [global::ProtoBuf.ProtoContract()]
    public struct rsp_msgtypes_msg
    {

        [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
        public int Id { get; set; }

        [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
        public QUATALOR.Services.Messages.MessageType[] MessageTypes { get; set; }

        public static string MsgType { get; } = nameof(rsp_msgtypes_msg);
    }

    [global::ProtoBuf.ProtoContract()]
    public struct rsp_rmclients_msg
    {

        [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
        public int Id { get; set; }

        /// <summary>
        /// Each client string is written as its own repeated tag-2 entry.
        /// </summary>
        [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
        public string[] RmClients { get; set; }

        public static string MsgType { get; } = nameof(rsp_rmclients_msg);
    }

    [global::ProtoBuf.ProtoContract()]
    public struct req_editmsg_msg
    {

        [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
        public int Id { get; set; }

        [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
        public int MessageId { get; set; }

        [global::ProtoBuf.ProtoMember(3, IsRequired = true)]
        public string Title { get; set; }

        [global::ProtoBuf.ProtoMember(4, IsRequired = true)]
        public string Body { get; set; }

        /// <summary>
        /// A short is encoded as a varint on the wire, the same as the int fields.
        /// </summary>
        [global::ProtoBuf.ProtoMember(5, IsRequired = true)]
        public short MsgTypeId { get; set; }

        public static string MsgType { get; } = nameof(req_editmsg_msg);
    }

    [global::ProtoBuf.ProtoContract()]
    public struct rsp_editedmsg_msg
    {

        [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
        public int Id { get; set; }

        [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
        public int MessageId { get; set; }

        [global::ProtoBuf.ProtoMember(3, IsRequired = true)]
        public string Title { get; set; }

        /// <summary>
        /// The edit reply reports only whether a body exists, instead of sending back the body text
        /// that the edit request carried.
        /// </summary>
        [global::ProtoBuf.ProtoMember(4, IsRequired = true)]
        public bool IsBodyExist { get; set; }

        [global::ProtoBuf.ProtoMember(5, IsRequired = true)]
        public short MsgTypeId { get; set; }

        public static string MsgType { get; } = nameof(rsp_editedmsg_msg);
    }

    [global::ProtoBuf.ProtoContract()]
    public struct req_delmsg_msg
    {

        [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
        public int Id { get; set; }

        [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
        public int MessageId { get; set; }

        public static string MsgType { get; } = nameof(req_delmsg_msg);
    }

    [global::ProtoBuf.ProtoContract()]
    public struct rsp_deletedmsg_msg
    {

        [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
        public int Id { get; set; }

        [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
        public int MessageId { get; set; }

        public static string MsgType { get; } = nameof(rsp_deletedmsg_msg);
    }
}

#pragma warning restore CS0612, CS1591, CS3021, IDE1006
