/*
 * Three kinds of filter change: opened, closed, or information only.
 */
namespace Veldelor.RtuTerminal.Comm
{
	public enum FilterStateChange
	{
		Opened, 
		Closed,
		Information
	}
}
