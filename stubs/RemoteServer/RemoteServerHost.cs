// Stand-in for the remote licence and update server (see README). It answers on 127.0.0.1 only:
// - POST /api/v1/licenses/check and /api/v1/licenses/activate: always refused (HTTP 403 with a message);
//   no licence is ever issued or validated here.
// - GET /api/v1/releases/latest: the release in the folder it was given (version.txt, notes.txt and one
//   installer *.exe or *.msi, with the installer's real SHA-256); 404 when the folder holds none.
// - GET /downloads/<installer>: the installer's bytes.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RemoteServer
{
    public sealed class RemoteServerHost : IDisposable
    {
        public const string MensagemVerificacaoRecusada =
            "Servidor local de testes (RemoteServer): esta licença não pode ser validada aqui.";
        public const string MensagemAtivacaoRecusada =
            "Servidor local de testes (RemoteServer): nenhuma chave de licença é aceita aqui.";

        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;

        /// <summary>A port of 0 or less takes a free loopback port.</summary>
        public RemoteServerHost(int port, string releasesFolder)
        {
            Port = port > 0 ? port : PortaLivre();
            ReleasesFolder = Path.GetFullPath(releasesFolder ?? ".");
            BaseUrl = "http://127.0.0.1:" + Port + "/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public int Port { get; }

        public string ReleasesFolder { get; }

        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Atender) { IsBackground = true, Name = "RemoteServer" };
            _thread.Start();
        }

        public void Dispose()
        {
            try
            {
                _listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static int PortaLivre()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        private void Atender()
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
                    // The listener was closed.
                    return;
                }

                try
                {
                    Responder(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("RemoteServer: " + ex.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private void Responder(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            int status;

            if (request.HttpMethod == "POST" && path == "/api/v1/licenses/check")
            {
                status = EnviarJson(context, 403, Recusa(MensagemVerificacaoRecusada));
            }
            else if (request.HttpMethod == "POST" && path == "/api/v1/licenses/activate")
            {
                status = EnviarJson(context, 403, Recusa(MensagemAtivacaoRecusada));
            }
            else if (request.HttpMethod == "GET" && path == "/api/v1/releases/latest")
            {
                status = EnviarRelease(context, request);
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/downloads/", StringComparison.Ordinal))
            {
                status = EnviarInstalador(context, Uri.UnescapeDataString(path.Substring("/downloads/".Length)));
            }
            else
            {
                status = EnviarJson(context, 404, new JObject { ["message"] = "Endereço desconhecido." });
            }

            Console.WriteLine("RemoteServer: " + request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status);
        }

        private static JObject Recusa(string mensagem)
        {
            return new JObject
            {
                ["authorized"] = false,
                ["revoked"] = false,
                ["status"] = "blocked",
                ["message"] = mensagem
            };
        }

        private int EnviarRelease(HttpListenerContext context, HttpListenerRequest request)
        {
            string versionPath = Path.Combine(ReleasesFolder, "version.txt");
            string installer = EncontrarInstalador();
            string version = File.Exists(versionPath) ? File.ReadAllText(versionPath).Trim() : string.Empty;

            if (version.Length == 0 || installer == null)
            {
                return EnviarJson(context, 404, new JObject { ["message"] = "Nenhuma release publicada." });
            }

            string notesPath = Path.Combine(ReleasesFolder, "notes.txt");
            string channel = request.QueryString["channel"];

            var release = new JObject
            {
                ["version"] = version,
                ["notes"] = File.Exists(notesPath) ? File.ReadAllText(notesPath).Trim() : string.Empty,
                ["downloadUrl"] = BaseUrl + "downloads/" + Uri.EscapeDataString(Path.GetFileName(installer)),
                ["sha256"] = Sha256(installer),
                ["channel"] = string.IsNullOrWhiteSpace(channel) ? "stable" : channel
            };

            return EnviarJson(context, 200, release);
        }

        private int EnviarInstalador(HttpListenerContext context, string nome)
        {
            string installer = EncontrarInstalador();
            if (installer == null || !string.Equals(Path.GetFileName(installer), nome, StringComparison.Ordinal))
            {
                return EnviarJson(context, 404, new JObject { ["message"] = "Instalador não encontrado." });
            }

            byte[] bytes = File.ReadAllBytes(installer);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            return 200;
        }

        private string EncontrarInstalador()
        {
            if (!Directory.Exists(ReleasesFolder))
            {
                return null;
            }

            return Directory.GetFiles(ReleasesFolder)
                .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private static int EnviarJson(HttpListenerContext context, int status, JObject json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            return status;
        }
    }
}
