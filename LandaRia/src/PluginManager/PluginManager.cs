/*
 * Shows a plugin list fetched from a remote plugins.xml, and runs a background thread that caches
 * plugin preview images. Activate resets state and shows a wait message, and the first
 * GetRenderList call sets doneFirstRender. After that, NeedsRendering starts one asynchronous
 * request per activation. The completion handler stores the XML text or an error message, and
 * later NeedsRendering calls turn the XML into list items or show the error.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Net;
using System.Xml;
using System.IO;
using System.Threading;
using NUtility;
using NUtility.Base;
using static NUtility.Controls.UiList;

namespace LandaRia.PluginManager
{
    public class PluginManager : NewStyleButtonListPlugin
    {
        protected override SkinHelper GetSkinHelper()
        {
            return new SkinHelper("Plugin Manager\\skin.xml");
        }

        protected override string[] GetButtonList()
        {
			return new string[] { "Back", "Test" };
        }

        public override string GetName()
        {
            return "Downloader";
        }
		/// <summary>
		/// Directory names waiting for preview downloads. The queue is shared with the worker
		/// thread and guarded by locking on the queue itself.
		/// </summary>
		private Queue<string> downloadPreviewResources = new Queue<string>();
		/// <summary>
		/// Runs forever on the background thread. It takes one queued name at a time, polls every
		/// 100 ms while the queue is empty, and starts the preview downloads for each name.
		/// </summary>
		public void WorkerThread()
        {
			while (true)
			{
				string dir = null;
				// Only the dequeue is done under the lock, so other threads can enqueue while
				// downloads are being started.
				lock (this.downloadPreviewResources)
				{
					if (this.downloadPreviewResources.Count > 0)
						dir = this.downloadPreviewResources.Dequeue();
				}
				if (dir == null)
				{
					Thread.Sleep(100);
				}
				else
				{
					// For a name such as abc, files go under the data directory in
					// plugins\_cache\abc.
					string destdir = SettingsHelper.GetInstance().GetDataDirectory() + "plugins\\_cache\\" + dir;
					if (!Directory.Exists(destdir))
						Directory.CreateDirectory(destdir);

					// j runs from 1 to 8, so each name requests preview1.png through preview8.png.
					// If one download fails to start, it is logged and the rest still go ahead.
					for (int j = 1; j < 9; j++)
					{
						try
						{
							WebClient webClient = new WebClient();
							webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(webClient_DownloadFileCompleted);
							webClient.DownloadFileAsync(new Uri("http://www.pvr-downloads.example/plugins/" + dir + "/preview" + j + ".png"), destdir + "\\" + "preview" + j + ".png");
						}
						catch (Exception e)
						{
							Logger.Error("Error downloading plugin preview image: " + e.ToString());
						}
					}
				}
			}
        }

        void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
          
		}

        protected override void Initialise()
        {
			// Marked as a background thread so its endless loop does not keep the process alive at
			// exit.
			previewPreloadThread = new Thread(new ThreadStart(this.WorkerThread));
			previewPreloadThread.Name = "Plugin Manager Preload Thread";
			previewPreloadThread.IsBackground = true;
			previewPreloadThread.Start();

            base.Initialise();
            uiList.SetViewMode(ViewMode.Icon);
        }

        private bool doneFirstRender = false;
        private bool gotPluginInfo = false;

        /// <summary>
        /// gotPluginInfo is set before the request starts, so NeedsRendering requests the list only
        /// once per activation, even if the request fails. The Ticks query value makes each URL
        /// distinct, so a cache cannot return an older plugins.xml.
        /// </summary>
        private void DownloadPluginInfo()
        {
            try
            {
                gotPluginInfo = true;
                WebClient webClient = new WebClient();
                webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(webClient_DownloadStringCompleted);
                webClient.DownloadStringAsync(new Uri("http://www.pvr-downloads.example/plugins/plugins.xml?t=" + DateTime.Now.Ticks));
            }
            catch (Exception e)
            {
                PluginHelperFactory.GetPluginHelper().ShowMessage(e.Message);
                PluginHelperFactory.GetPluginHelper().ForceRender();
            }
        }

        /// <summary>
        /// Clears the previous activation's results so the next render cycle fetches the list
        /// again.
        /// </summary>
        public override void Activate()
        {            
            base.Activate();
            doneFirstRender = false;
            gotPluginInfo = false;
            pluginXml = null;
            asyncError = null;
            PluginHelperFactory.GetPluginHelper().ShowMessage("Retrieving plugin information. Please wait.");
        }

        public override void Deactivate()
        {
            base.Deactivate();
            PluginHelperFactory.GetPluginHelper().ShowMessage("");
        }

        private string pluginXml = null;
        private string asyncError = null;

        /// <summary>
        /// Runs when the asynchronous request ends. It only stores the outcome; NeedsRendering acts
        /// on it on the polling side.
        /// </summary>
        void webClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                asyncError = e.Error.Message;
            }
            else
            {
                lock (this)
                {
                    pluginXml = e.Result;
                }
            }
        }

        private XmlDocument doc = null;

        private void LoadList()
        {
            List<ListObject> list = new List<ListObject>();
            lock (this)
            {
                try
                {
                    doc = new XmlDocument();
                    doc.LoadXml(pluginXml);

                    XmlNodeList pluginNodes = doc.SelectNodes("/Packages/Package");
                    foreach (XmlNode pluginNode in pluginNodes)
                    {
                        ListItem item = new ListItem();
                        string name = pluginNode.Attributes["name"].InnerText;
                        string type = pluginNode.Attributes["type"].InnerText.ToLower();
                        string url = pluginNode.SelectSingleNode("ResourceDownload").InnerText;
                        string meta = pluginNode.SelectSingleNode("ResourceDownloadMeta").InnerText;
                        item["@name"] = name;
                        item["@type"] = type;
                        item["@url"] = url;
                        item["@meta"] = meta;

                        list.Add(item);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to load plugins.xml: " + e.ToString());
                }
                pluginXml = null;
            }

            this.uiList.SetListObjects(list, 0);
            PluginHelperFactory.GetPluginHelper().ShowMessage("");
        }

        /// <summary>
        /// Polled by the host. It starts the download after the first render, loads the list once
        /// XML has arrived, and shows any request error once before clearing it.
        /// </summary>
        public override bool NeedsRendering()
        {
            if (doneFirstRender && !gotPluginInfo)
            {
                DownloadPluginInfo();
            }

            if (pluginXml != null)
            {
                LoadList();
            }

            if (asyncError != null)
            {
                PluginHelperFactory.GetPluginHelper().ShowMessage(asyncError);
                asyncError = null;
                PluginHelperFactory.GetPluginHelper().ForceRender();
            }

            return base.NeedsRendering();
        }

        public override List<UiElement> GetRenderList()
        {
            // Marks the page as drawn, which lets NeedsRendering begin the download.
            doneFirstRender = true;
            return base.GetRenderList();
        }
	protected Thread previewPreloadThread;

	}
}
