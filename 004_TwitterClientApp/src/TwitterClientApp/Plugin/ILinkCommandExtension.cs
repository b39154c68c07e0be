/*
 * Extension contract that runs a command string against a given web browser control.
 */
namespace TwitterClientApp.Plugin
{
	public interface ILinkCommandExtension
	{
		void ExecuteCommand(string command, AxSHDocVw.AxWebBrowser browser);
	}
}
