using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorroFen.Backend
{
    /// <summary>
    /// Заглушка (stand-in) веб-сервиса поставщика, которому нет замены: вход, регистрация, сброс пароля,
    /// учётная запись и проверка лицензии (всегда отказ), а также файлы сайта (история изменений, загрузки)
    /// из данной папки. Учётные записи живут в памяти; код сброса пароля печатается в консоль вместо письма.
    /// </summary>
    public class BackendServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _resetCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();   // токен → e-mail
        private string _folder;

        // Backend.exe <порт> <папка с файлами сайта>
        public static void Main(string[] args)
        {
            new BackendServer().Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Заглушка сервиса слушает http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port, string folder)
        {
            _folder = folder;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Stop() => _listener.Close();

        // Запросы обрабатываются по одному, поэтому словарям не нужны блокировки.
        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }   // слушатель остановлен
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            try
            {
                if (request.HttpMethod == "POST")
                {
                    JObject body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                    var (status, answer) = Answer(path, body);
                    Reply(context, answer, status);
                }
                else
                {
                    string file = Path.Combine(_folder, Uri.UnescapeDataString(path).TrimStart('/'));
                    if (File.Exists(file))
                        Send(context, File.ReadAllBytes(file), 200);
                    else
                        Reply(context, new { error = "Файл не найден" }, 404);
                }
            }
            catch (Exception ex)
            {
                Reply(context, new { error = ex.Message }, 500);
            }
        }

        private (int, object) Answer(string path, JObject body)
        {
            string email = (string)body["email"];
            switch (path)
            {
                case "/auth/register":
                    if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace((string)body["password"])
                        || string.IsNullOrWhiteSpace((string)body["machine_hash"]))
                        return Error(400, "Заполните e-mail и пароль.");
                    if (_passwords.ContainsKey(email))
                        return Error(409, "Этот e-mail уже зарегистрирован.");
                    _passwords[email] = (string)body["password"];
                    return (200, new { });

                case "/auth/login":
                    if (email == null || !_passwords.TryGetValue(email, out string password) || password != (string)body["password"])
                        return Error(401, "Неверный e-mail или пароль.");
                    string token = Guid.NewGuid().ToString("N");
                    _tokens[token] = email;
                    return (200, new { token, user_id = email.ToLowerInvariant(), email });

                case "/auth/request-reset":
                    if (email == null || !_passwords.ContainsKey(email))
                        return Error(404, "Учётная запись не найдена.");
                    _resetCodes[email] = new Random().Next(100000, 1000000).ToString();
                    Console.WriteLine("Код сброса пароля для " + email + ": " + _resetCodes[email]);
                    return (200, new { });

                case "/auth/reset-password":
                    if (email == null || !_resetCodes.TryGetValue(email, out string code) || code != (string)body["code"]
                        || string.IsNullOrWhiteSpace((string)body["newPassword"]))
                        return Error(400, "Неверный код сброса.");
                    _resetCodes.Remove(email);
                    _passwords[email] = (string)body["newPassword"];
                    return (200, new { });

                case "/account/info":
                    if (!_tokens.TryGetValue((string)body["token"] ?? "", out string owner))
                        return Error(401, "Сессия недействительна, войдите снова.");
                    return (200, new { email = owner, licenses = new object[0] });   // покупок здесь нет

                case "/license/check":
                    return (200, new { isAuthorized = false, error = "Нет активной лицензии." });

                case "/license/release":
                    return (200, new { });

                default:
                    return Error(404, "Неизвестный адрес " + path);
            }
        }

        private static (int, object) Error(int status, string message) => (status, new { error = message });

        private static void Reply(HttpListenerContext context, object body, int status)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            Send(context, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)), status);
        }

        private static void Send(HttpListenerContext context, byte[] data, int status)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = data.Length;
            if (context.Request.HttpMethod != "HEAD")
                context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
