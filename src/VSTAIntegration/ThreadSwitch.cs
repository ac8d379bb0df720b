using System;
using System.Windows.Forms;

namespace VSTAIntegration
{
	/// <summary>
	/// Summary description for ThreadSwitch.
	/// </summary>
	public class ThreadSwitch : Form
	{
		/// <summary>
		/// Construct this on the UI thread, because the handle binds to the creating thread and all
		/// invokes run there.
		/// </summary>
		public ThreadSwitch()
		{
			Init();
		}

		private void Init()
		{
			this.AccessibleDescription = "";
			this.Top = 0;
			this.Left = 0;
			this.Width = 0;
			this.Height = 0;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MinimizeBox = false;
			this.Name = "ThreadSwitch";
			this.ShowInTaskbar = true;
			this.Visible = false;
			//Forcing the form to load (but not display) to avoid an issue where
			//the form takes a while to load the first time it's shown
			this.Show();
			// Show creates the window handle, and Invoke and BeginInvoke fail until one exists;
			// Hide then keeps the form off screen.
			this.Hide();
		}

		public object InvokeEventOnUIThread(Delegate pEventHandlerInstance, object[] args)
		{
			// A null return means either no handler or a handler that returned null.
			if (pEventHandlerInstance != null)
				return this.Invoke(pEventHandlerInstance, args);
			else //else just pretend it was handled I guess
				return null;
		}

		public IAsyncResult BeginInvokeEventOnUIThread(Delegate pEventHandlerInstance, object[] args)
		{
			// Callers must check for null before calling EndInvoke.
			if (pEventHandlerInstance != null)
				return this.BeginInvoke(pEventHandlerInstance, args);
			else //else just pretend it was handled I guess
				return null;
		}
	}
}
