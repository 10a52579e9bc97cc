// Stand-in for pb.services' address-service client: asks the address service with
// req_addresses_msg and reads its rsp_addresses_msg, protobuf-net with a length prefix on TCP.
using System;
using System.Net.Sockets;
using ProtoBuf;
using QUATALOR.Services.Address;

namespace pb.services
{
    public class AddressClientManager
    {
        /// <summary>host:port of the address service; the terminal sets it.</summary>
        public static string ServiceAddress { get; set; }

        /// <summary>The endpoints and settings of one reply, as the reply holds them.</summary>
        public class AddressesAndSettings
        {
            public AddressesAndSettings(rsp_addresses_msg response) { Response = response; }
            public rsp_addresses_msg Response { get; }
            public addressinfo_msg[] EndPoints => Response.EndPoints ?? Array.Empty<addressinfo_msg>();
            public clientsetting_msg[] ClientSettings => Response.ClientSettings ?? Array.Empty<clientsetting_msg>();
            public groupsetting_msg[] GroupSettings => Response.GroupSettings ?? Array.Empty<groupsetting_msg>();
        }

        private static int lastId;

        /// <summary>Asks the address service; null when it cannot be reached.</summary>
        public static AddressesAndSettings Request(int timeoutMs = 3000)
        {
            string[] parts = (ServiceAddress ?? "").Split(':');
            if (parts.Length != 2) return null;
            try
            {
                using var client = new TcpClient { ReceiveTimeout = timeoutMs, SendTimeout = timeoutMs };
                if (!client.ConnectAsync(parts[0], int.Parse(parts[1])).Wait(timeoutMs)) return null;
                NetworkStream stream = client.GetStream();
                Serializer.SerializeWithLengthPrefix(stream, new req_addresses_msg { Id = ++lastId }, PrefixStyle.Base128);
                return new AddressesAndSettings(Serializer.DeserializeWithLengthPrefix<rsp_addresses_msg>(stream, PrefixStyle.Base128));
            }
            catch (Exception e) when (e is SocketException || e is System.IO.IOException || e is AggregateException)
            {
                return null;
            }
        }
    }
}
