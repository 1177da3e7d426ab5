// Stands in for the TORLENIX cloud (configuration service, sign-in, MC3 API) from the command line:
//   dotnet run --project stubs/CloudStub -- --urls http://127.0.0.1:PORT
// No real accounts; everything in memory (see CloudApp). Runs until Ctrl+C.
namespace CloudStub
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int i = Array.IndexOf(args, "--urls");
            var url = i >= 0 && i + 1 < args.Length ? args[i + 1]
                : args.FirstOrDefault(a => a.StartsWith("--urls="))?.Substring(7) ?? "http://127.0.0.1:0";
            var (app, baseUrl) = CloudApp.Start(url);
            Console.WriteLine($"TORLENIX cloud stand-in on {baseUrl} (configuration service {baseUrl}, sign-in {baseUrl}/auth, MC3 API {baseUrl}/api)");
            app.WaitForShutdown();
        }
    }
}
