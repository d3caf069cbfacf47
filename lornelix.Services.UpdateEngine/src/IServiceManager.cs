/*
 * Declares a window owner for dialogs that can also restart the service.
 */
using System.Windows.Forms;

namespace lornelix.Services.UpdateEngine
{
	public interface IServiceManager : IWin32Window
	{
		void Restartservice();
	}
}
