/*
 * Stand-in for the TORNERA licensing server, which can't be had here. It refuses every request,
 * over plain HTTP on this machine, with 403 and a JSON "error": no device is registered, no
 * licence, trial or subscription is granted. The add-ins reach it through the
 * TORNERA_LICENSING_SERVER setting.
 *   mono TORNERA.StandIn.LicensingServer.exe [http://127.0.0.1:8766/]
 */
using System.Net;
using System.Text;

static class Program
{
    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8766/");
        listener.Start();
        Console.WriteLine("Licensing server stand-in refusing every request at " + string.Join(" ", listener.Prefixes));
        while (true)
        {
            var context = listener.GetContext();
            Console.WriteLine("Refused " + context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
            var body = Encoding.UTF8.GetBytes("{\"error\":\"Licensing refused: this server grants no licence, trial or registration.\"}");
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
