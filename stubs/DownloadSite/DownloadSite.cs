// Stand-in for the plugin download site, an outside server that can't be had here. It is an
// HTTP proxy for this machine: set as the proxy (http_proxy, or WebRequest.DefaultWebProxy), it
// answers every request by its path from a folder, so the site's
// http://<site>/plugins/plugins.xml is <folder>/plugins/plugins.xml and a preview image
// <folder>/plugins/<dir>/preview<n>.png.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace DownloadSite
{
    public class DownloadSite
    {
        private HttpListener listener = new HttpListener();
        private string folder;

        /// <summary>
        /// DownloadSite.exe FOLDER [PORT]; the default port is 8870.
        /// </summary>
        public static void Main(string[] args)
        {
            new DownloadSite(args[0], args.Length > 1 ? int.Parse(args[1]) : 8870).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public DownloadSite(string folder, int port)
        {
            this.folder = Path.GetFullPath(folder);
            listener.Prefixes.Add("http://*:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
            byte[] body = new byte[0];
            if (file.StartsWith(folder) && File.Exists(file))
                body = File.ReadAllBytes(file);
            else
                context.Response.StatusCode = 404;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
