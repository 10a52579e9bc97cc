/*
 * Byte-sized enum of client kinds; Unknown sits apart at 255.
 */
#pragma warning disable CS0591
using ProtoBuf;
namespace QUATALOR.Services.Messages
{
	public enum ClientType : byte {
		Trade = 0,
		RM = 1,
		QUATALOR = 2,
		Unknown = 255,
	}
}
#pragma warning restore CS0591
