/*
 * Receiver states; Uninitialized is fixed at 3, so value 2 is unassigned.
 */
namespace Veldelor.RtuTerminal.Comm
{
	public enum XModemReceiverState
	{
		WaitingToSendACK, 
		WaitingForData, 
		Uninitialized = 3
	}
}
