/*
 * Sender states from waiting for the initial NAK through to complete.
 */
namespace Veldelor.RtuTerminal.Comm
{
	public enum XModemSenderState
	{
		WaitingForInitialNAK, 
		WaitingForACK, 
		WaitingForEOTACK, 
		Complete
	}
}
