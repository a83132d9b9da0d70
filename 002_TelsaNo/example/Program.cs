// Example host of 002_TelsaNo: does the absent front-end agent's part, one verb per Core job.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using Newtonsoft.Json.Linq;

namespace TelsaNo.Example
{
    // The absent front-end agent's part: TelsaNo.Example.exe <verb> [<argument>...] [<verb> [<argument>...]]...
    // runs each verb (a method of Verbs, its parameters taken from the arguments that follow it) on Core.Instance in turn and prints its result.
    public static class Program
    {
        public static int Main(string[] args)
        {
            System.Threading.ThreadPool.SetMinThreads(64, 64); // the library's proxies and channels hold pool threads in blocking reads
            Core.Instance.SetNotificationInterface((eventId, content) =>
            {
                Console.WriteLine($"notification {eventId}: {Encoding.UTF8.GetString(content ?? new byte[0])}");
                return Task.CompletedTask;
            });
            Core.Instance.pairDeviceRequestEvent += (s, e) => Console.WriteLine($"pairDeviceRequestEvent: {s}");
            Core.Instance.mappingRequestEvent += (s, e) => Console.WriteLine($"mappingRequestEvent: {s}");
            var verbs = typeof(Verbs).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => !m.Name.Contains("<")).ToList();
            int failed = 0;
            for (int i = 0; i < args.Length || i == 0;)
            {
                var verb = verbs.FirstOrDefault(m => m.Name.Equals(args.ElementAtOrDefault(i), StringComparison.OrdinalIgnoreCase));
                var parameters = verb?.GetParameters();
                if (verb == null || i + parameters.Length >= args.Length)
                {
                    Console.WriteLine($"verbs (unknown or short of arguments: [{args.ElementAtOrDefault(i)}]):");
                    verbs.ForEach(m => Console.WriteLine($"  {m.Name.ToLowerInvariant()} {string.Join(" ", m.GetParameters().Select(p => $"<{p.Name}>"))}"));
                    return 2;
                }
                var values = parameters.Select((p, k) => Parse(args[i + 1 + k], p.ParameterType)).ToArray();
                try
                {
                    Console.WriteLine($"{args[i]}: {Result(verb.Invoke(null, values))}");
                }
                catch (Exception ex)
                {
                    failed++;
                    Console.WriteLine($"{args[i]}: failed: {(ex is TargetInvocationException || ex is AggregateException ? ex.InnerException : ex).Message}");
                }
                i += 1 + parameters.Length;
            }
            return failed == 0 ? 0 : 1;
        }

        // the DeviceInfo JSON of the device <cusid>_<uuid>
        internal static string TargetInfo(string cusid, string uuid) => new JObject { ["LinkName"] = $"{cusid}_{uuid}", ["DeviceIdentity"] = new JObject { ["UserId"] = cusid, ["DeviceId"] = uuid } }.ToString();

        static object Parse(string value, Type type)
        {
            return type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        static object Result(object result)
        {
            var task = result as Task;
            if (task == null)
            {
                return result ?? "done";
            }
            task.Wait();
            var type = task.GetType();
            return type.IsGenericType && type.GetGenericArguments()[0].Name != "VoidTaskResult" ? type.GetProperty("Result").GetValue(task) : "done";
        }
    }
}
