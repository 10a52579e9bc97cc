/*
 * Copies one address-service endpoint record into read-only IServerInfo properties at
 * construction, so later changes to the message do not reach this object; ToString joins the name,
 * group, address and port for display.
 */
using ICore;
using QUATALOR.Services.Address;

namespace XDealingServerDispatcher
{
    /// <summary>
    /// One dealing server that a slot can connect to, as the address service lists it.
    /// </summary>
    internal class XDServerInfoObject : IServerInfo
    {
        public XDServerInfoObject(addressinfo_msg address)
        {
            UniqueId = address.UniqueId;
            // An empty or null Alias falls back to UniqueId, so a record with an empty alias and
            // id "A1" gets Name "A1".
            Name = string.IsNullOrEmpty(address.Alias) ? address.UniqueId : address.Alias;
            GroupCode = address.GroupCode;
            Group = address.GroupName;
            Address = address.ServiceIP;
            Port = address.ServicePort;
        }

        public string UniqueId { get; }
        public string Name { get; }
        public string GroupCode { get; }
        public string Group { get; }
        public string Address { get; }
        public int Port { get; }

        public override string ToString() => $"{Name} ({Group}) {Address}:{Port}";
    }
}
