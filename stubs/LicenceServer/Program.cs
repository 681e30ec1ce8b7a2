/*
 * Stand-in for the licence server, which always refuses. It listens on this machine's loopback
 * (the first argument, else Messages.ServerUrl(): WINDOWSPDF_LICENCE_SERVER or its default) and
 * answers LicenseClient's requests in the form the client reads: a challenge gets a fresh random
 * challenge, so the client goes on to send its signed request; activate, refresh, trial, deactivate
 * and any other request get 403 with an error code. It never issues a token or a key and signs
 * nothing.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Strings = Messages.Messages;

namespace LicenceServer;

internal static class Program
{
    private static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : Strings.ServerUrl();
        if (!prefix.EndsWith('/'))
        {
            prefix += "/";
        }
        using HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine($"Licence server stand-in (always refuses) on {prefix}");
        // Runs until the process is stopped (Ctrl+C).
        while (true)
        {
            Answer(listener.GetContext());
        }
    }

    /// <summary>
    /// The last segment of the path names the request, as the client builds it from the server
    /// address. The request body is read and ignored: nothing the client sends can change the answer.
    /// </summary>
    private static void Answer(HttpListenerContext context)
    {
        using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        {
            reader.ReadToEnd();
        }
        string action = context.Request.Url?.Segments.LastOrDefault()?.Trim('/') ?? "";
        int status;
        Dictionary<string, string> body;
        if (action == Strings.ChallengeKey())
        {
            status = 200;
            body = new() { [Strings.ChallengeKey()] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) };
        }
        else
        {
            // This server knows no key, so activate and refresh report the key as not found; the
            // trial, deactivation and anything else are refused outright.
            string code = action == Strings.ActivatePath() || action == Strings.RefreshPath()
                ? Strings.KeyNotFoundCode()
                : Strings.ServerRefusedCode();
            status = 403;
            body = new() { [Strings.ErrorField()] = code };
        }
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        context.Response.StatusCode = status;
        context.Response.ContentType = Strings.JsonContentType();
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> {status} {string.Join(", ", body.Values)}");
    }
}
