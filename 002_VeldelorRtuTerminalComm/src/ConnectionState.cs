/*
 * Four connection phases, in order from closed through ready to closing.
 */
namespace Veldelor.RtuTerminal.Comm
{
	public enum ConnectionState
	{
		Closed,
		Connecting,
		Ready,
		Closing
	}
}
