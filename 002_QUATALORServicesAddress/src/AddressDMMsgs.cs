/*
 * Defines protobuf-net message contracts for a request/response exchange. A request carries only
 * an Id. The response echoes that Id and adds an array of endpoint records, plus optional client
 * and group name/value settings. The ProtoMember numbers are the wire tags, so renumbering one
 * breaks compatibility with peers already using them.
 */
using System;
using ProtoBuf;

namespace QUATALOR.Services.Address
{
    #region messages
    [ProtoContract]
    public class req_addresses_msg
    {
        /// <summary>
        /// Stays null until MsgType is first read, then holds the class name for all later reads.
        /// </summary>
        private static string msg_type;

        /// <summary>
        /// With IsRequired set, protobuf-net writes this tag even when Id is 0.
        /// </summary>
        [ProtoMember(1, IsRequired = true)]
        public int Id { get; set; }

        //consumer may don't want to see the messag type every single time when output mutliple messages
        public static string MsgType
        {
            get
            {
                if (msg_type == null)
                {
                    // Inside the getter, GetCurrentMethod returns get_MsgType, whose ReflectedType
                    // is this class, so the cached value is "req_addresses_msg".
                    msg_type = System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name;
                }

                return msg_type;
            }
        }
    }

    [ProtoContract]
    public class rsp_addresses_msg
    {
        private static string msg_type;
        [ProtoMember(1, IsRequired = true)]
        public int Id { get; set; }
        [ProtoMember(2, IsRequired = true)]
        public addressinfo_msg[] EndPoints { get; set; }
        /// <summary>
        /// Tags 3 and 4 are optional, so a response may carry endpoints without any settings.
        /// </summary>
        [ProtoMember(3, IsRequired = false)]
        public clientsetting_msg[] ClientSettings { get; set; }
        [ProtoMember(4, IsRequired = false)]
        public groupsetting_msg[] GroupSettings { get; set; }

        //consumer may don't want to see the messag type every single time when output mutliple messages
        public static string MsgType
        {
            get
            {
                if (msg_type == null)
                {
                    // Same lookup as in the request class, yielding "rsp_addresses_msg".
                    msg_type = System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name;
                }

                return msg_type;
            }
        }

        /// <summary>
        /// MemberwiseClone shares the three arrays with the original, so editing an element through
        /// the copy changes the original, while assigning a new array to the copy does not.
        /// </summary>
        public rsp_addresses_msg ShallowCopy()
        {
            return (rsp_addresses_msg)this.MemberwiseClone();
        }
    }
    #endregion

    #region other messages
    [ProtoContract]
    public class addressinfo_msg
    {
        [ProtoMember(1, IsRequired = true)]
        public string TypeCode { get; set; }
        [ProtoMember(2, IsRequired = true)]
        public string GroupCode { get; set; }
        [ProtoMember(3, IsRequired = true)]
        public string GroupName { get; set; }
        [ProtoMember(4, IsRequired = true)]
        public string UniqueId { get; set; }
        /// <summary>
        /// Tags 1 to 4 are required; tags 5 to 10 may be absent.
        /// </summary>
        [ProtoMember(5, IsRequired = false)]
        public string Alias { get; set; }
        [ProtoMember(6, IsRequired = false)]
        public string ServiceIP { get; set; }
        /// <summary>
        /// When this tag is missing, ServicePort keeps the int default of 0.
        /// </summary>
        [ProtoMember(7, IsRequired = false)]
        public int ServicePort { get; set; }
        [ProtoMember(8, IsRequired = false)]
        public string DBIP { get; set; }
        [ProtoMember(9, IsRequired = false)]
        public int DBPort { get; set; }
        [ProtoMember(10, IsRequired = false)]
        public string DBName { get; set; }
    }

    [ProtoContract]
    public class clientsetting_msg
    {
        [ProtoMember(1, IsRequired = true)]
        public string Name { get; set; }
        [ProtoMember(2, IsRequired = true)]
        public string Value { get; set; }
    }

    [ProtoContract]
    public class groupsetting_msg
    {
        [ProtoMember(1, IsRequired = true)]
        public string Name { get; set; }
        [ProtoMember(2, IsRequired = true)]
        public string Value { get; set; }
        [ProtoMember(3, IsRequired = true)]
        public string GroupCode { get; set; }
    }
    #endregion
}
