// Stand-in for the server program IERP\CalmeZa.exe, which is not part of this repository.
// Listens on the port of --urls and answers GET /version (version.txt beside the exe),
// GET /notification?text=... (printed and appended to notifications.txt) and GET /exit.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("CalmeZa: " + string.Join(" ", args));
        var urls = args[Array.IndexOf(args, "--urls") + 1];
        var port = Regex.Match(urls, @":(\d+)").Groups[1].Value;
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://*:{port}/");
        listener.Start();
        while (true)
        {
            var context = listener.GetContext();
            var answer = "";
            switch (context.Request.Url.AbsolutePath.Trim('/'))
            {
                case "version":
                    answer = File.ReadAllText(Path.Combine(dir, "version.txt")).Trim();
                    break;
                case "notification":
                    answer = context.Request.QueryString["text"];
                    Console.WriteLine("Powiadomienie: " + answer);
                    File.AppendAllText(Path.Combine(dir, "notifications.txt"), answer + Environment.NewLine);
                    break;
                case "exit":
                    Console.WriteLine("CalmeZa: koniec");
                    Respond(context, "");
                    return;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
            Respond(context, answer);
        }
    }

    static void Respond(HttpListenerContext context, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
