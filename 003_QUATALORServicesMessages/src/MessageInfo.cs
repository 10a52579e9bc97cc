/*
 * Defines protobuf-net wire contracts for a message's header data and for a message category. The
 * ProtoMember numbers, not the order of the properties, identify each field when serialized, so
 * changing or reusing a number breaks reading of data already written.
 */
using ProtoBuf;
using System;

namespace QUATALOR.Services.Messages
{
    [ProtoContract]
    public class MessageInfo
    {
        /// <summary>
        /// IsRequired = true makes protobuf-net write the field even when it holds a default value
        /// such as 0, false or a null-free default.
        /// </summary>
        [ProtoMember(1, IsRequired = true)]
        public int Id { get; set; }
        [ProtoMember(2, IsRequired = true)]
        public string Title { get; set; }
        [ProtoMember(3, IsRequired = true)]
        public DateTime CreateDt { get; set; }
        [ProtoMember(4, IsRequired = true)]
        public short MsgTypeId { get; set; }
        [ProtoMember(5, IsRequired = true)]
        public bool IsDeleted { get; set; }
        [ProtoMember(6, IsRequired = true)]
        public bool IsEdited { get; set; }
        [ProtoMember(7, IsRequired = true)]
        public bool WasRead { get; set; }
        [ProtoMember(8, IsRequired = true)]
        public bool ForAll { get; set; }
        [ProtoMember(9, IsRequired = true)]
        public bool IsOwn { get; set; }
        [ProtoMember(10, IsRequired = true)]
        public string SenderName { get; set; }

        [ProtoMember(11, IsRequired = true)]
        public int SenderID { get; set; }


        /// <summary>
        /// Fields 12 to 16 are optional, so default values like ParentID 0 or IsReceived false are
        /// left off the wire and read back as those same defaults.
        /// </summary>
        [ProtoMember(12, IsRequired = false)]
        public string SenderAccount { get; set; }
        [ProtoMember(13, IsRequired = false)]
        public string[] Receivers { get; set; }
        [ProtoMember(14, IsRequired = false)]
        public int ParentID { get; set; }
        [ProtoMember(15, IsRequired = false)]
        public bool IsBodyExist { get; set; }
        [ProtoMember(16, IsRequired = false)]
        public bool IsReceived { get; set; }

        /// <summary>
        /// MemberwiseClone copies each field, so the copy shares the same Receivers array with the
        /// original and editing its elements affects both.
        /// </summary>
        public MessageInfo ShallowCopy()
        {
            return (MessageInfo)this.MemberwiseClone();
        }
    }
    /// <summary>
    /// As a struct, MessageType is copied by value on every assignment; Priority is a byte, limited
    /// to 0 through 255.
    /// </summary>
    [ProtoContract]
    public struct MessageType
    {
        [ProtoMember(1, IsRequired = true)]
        public short Id { get; set; }
        [ProtoMember(2, IsRequired = true)]
        public string Name { get; set; }
        [ProtoMember(3, IsRequired = true)]
        public string Code { get; set; }
        [ProtoMember(4, IsRequired = true)]
        public byte Priority { get; set; }
    }
}
