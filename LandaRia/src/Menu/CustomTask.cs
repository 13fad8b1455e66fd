/*
 * Starts an external program with fixed arguments when it is chosen as a screen, reporting a
 * missing file or a failed launch through the plugin helper. After the launch attempt it
 * immediately calls ActivateScreen(null), so it never stays on screen itself. It draws nothing and
 * ignores input.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using NUtility;

namespace LandaRia.Menu
{
	public class CustomTask:IScreenPlugin
	{		
		private string name="";
		private string executable="";
        private string args = "";
        		
		public CustomTask(String name, string executable, string args)
		{
			this.name=name;
			this.executable = executable;
            this.args = args;
		}	
		
		public string Name
		{
			get { return name; }
		}

		public string Executable
		{
			get { return executable; }
		}

        public string Args
        {
            get { return args; }
        }

		public string GetName()
		{
			return name;
		}
		
		public string GetDescription()
		{
			return name;
		}
		
		public void Activate()
		{
			// Only an existing file path passes this check, so a bare program name is reported as
			// not found.
			if (File.Exists(executable))
			{
				try
				{
					Process.Start(executable, args);
				}
				catch (Exception ex)
				{
					// Launch errors are shown as a message instead of propagating out of Activate.
					PluginHelperFactory.GetPluginHelper().ShowMessage("Error: "+ex.Message);
				}
			}
			else
			{
				PluginHelperFactory.GetPluginHelper().ShowMessage("'"+executable+"' not found");
			}
			// This runs on every path, after success or either failure message.
			PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
		}		

		public void Deactivate()
		{
		}

		public bool NeedsRendering()
		{
		  // It always returns false, and GetRenderList returns an empty list.
		  return false;
		}
		
		public List<UiElement> GetRenderList()
		{
		  return new List<UiElement>();
		}

		/// <summary>
		/// Each input handler ignores its event, and those with a result return false.
		/// </summary>
		public bool OnClick(PointF location)
		{
			return false;
		}
		
		public bool OnDblClick(PointF location)
		{
			return false;
		}
		
		public bool OnKeyDown(KeyEventArgs e)
		{
			return false;
		}
		
		public void OnMouseWheel(MouseEventArgs e)
		{
		}
		
		public bool OnMouseMove(PointF location)
		{
			return false;
		}
		
		public void SetPluginCallback(IPluginCallback callback)
		{		
		}

		public void Dispose()
		{
		}
	}
}
