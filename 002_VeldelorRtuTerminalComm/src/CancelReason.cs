/*
 * Six cancellation causes, including timeout, invalid response and user request.
 */
namespace Veldelor.RtuTerminal.Comm
{
	public enum CancelReason
	{
		TimeOut, 
		InvalidResponse, 
		InvalidPrerequisites, 
		UserRequest, 
		DependantOperationCancelled,
		Other
	}
}
