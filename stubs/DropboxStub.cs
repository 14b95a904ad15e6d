// Stand-in for Dropbox share links, used by the tests only: an HttpListener on 127.0.0.1 at a
// free port that serves the files of one folder by their path. The query is ignored (the program
// always asks with ?dl=1); a file the folder doesn't have is answered with 404.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ObnoRo.Stubs
{
    public class DropboxStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public string BaseUrl { get; private set; }

        public DropboxStub(string folder)
        {
            _folder = folder;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string file = Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                if (File.Exists(file))
                {
                    byte[] content = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = content.Length;
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
