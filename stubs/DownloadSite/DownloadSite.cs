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
        protected HttpListener listener = new HttpListener();
        protected string folder;

        /// <summary>
        /// DownloadSite.exe FOLDER [PORT]; the default port is 8870.
        /// </summary>
        public static void Main(string[] args)
        {
            new DownloadSite(args[0], args.Length > 1 ? int.Parse(args[1]) : 8870).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public DownloadSite(string folder, int port)
            : this(folder)
        {
            listener.Prefixes.Add("http://*:" + port + "/");
        }

        protected DownloadSite(string folder)
        {
            this.folder = Path.GetFullPath(folder);
        }

        public virtual void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public virtual void Stop()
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
            byte[] body = new byte[0];
            try
            {
                body = Answer(context, Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'))));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Request " + context.Request.Url + " failed: " + e);
                context.Response.StatusCode = 500;
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The file of the folder that the request's path names.
        /// </summary>
        protected virtual byte[] Answer(HttpListenerContext context, string file)
        {
            if (file.StartsWith(folder) && File.Exists(file))
                return File.ReadAllBytes(file);
            context.Response.StatusCode = file.StartsWith(folder) ? 404 : 403;
            return new byte[0];
        }
    }
}
