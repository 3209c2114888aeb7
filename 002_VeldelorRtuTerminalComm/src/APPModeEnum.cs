/*
 * Names three modes, Dos and Forth, with Other for the rest.
 */
namespace Veldelor.RtuTerminal.Comm
{
	public enum APPModeEnum
	{
		Dos,
		Forth,
		Other
	}
}
