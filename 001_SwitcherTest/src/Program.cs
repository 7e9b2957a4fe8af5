/*
 * Runs a tray-only app that keeps a notification-area icon's tooltip naming the active graphics
 * adapter. Main builds the icon and its Exit menu, subscribes to the switcher's event, then runs a
 * form-less message loop until Exit ends it, disposing the switcher afterwards.
 */
using System;
using System.Windows.Forms;
using GraphicsSwitcher;
using System.Drawing;

namespace SwitcherTest
{
	static class Program
	{
        /// <summary>
        /// Static so the switch handler, which receives only the adapter type, can reach the icon.
        /// </summary>
        public static NotifyIcon SwitcherNotifyIcon;
        
        /// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
            
			ContextMenu ctxMenu = new ContextMenu();
			ctxMenu.MenuItems.Add("Exit", new EventHandler(ExitHandler));

			SwitcherNotifyIcon = new NotifyIcon();
			SwitcherNotifyIcon.Icon = new Icon("icon.ico");
			SwitcherNotifyIcon.Visible = true;
			SwitcherNotifyIcon.Text = "Graphics switcher";
			SwitcherNotifyIcon.ContextMenu = ctxMenu;
            
			try
			{
				using (Switcher switcher = new Switcher())
				{
					switcher.OnGraphicsSwitch += new GraphicsSwitchedDelegate(switcher_OnGraphicsSwitch);
					
					// Blocks with no main form until ExitHandler calls Application.Exit.
					Application.Run();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(string.Format("Critical error in GraphicsSwitcher\n\n{0}\n\n{1}", ex.Message, ex.StackTrace));
			}

			// Removes the tray icon after a normal exit or after the error box.
			SwitcherNotifyIcon.Dispose();         
		}
		
		/// <summary>
        /// This handler is executed to update the text in the system tray
        /// </summary>
		static void switcher_OnGraphicsSwitch(GraphicsAdapterType activeAdapter)
		{
            SwitcherNotifyIcon.Text = string.Format("Graphics switcher ({0})", (activeAdapter == GraphicsAdapterType.Dedicated) ? "dedicated" : "integrated");
		}
		
		public static void ExitHandler(Object sender, EventArgs e)
		{
			Application.Exit();
		}
	}
}
