// Stands in for CefSharp's JavascriptObjectRepository: bound objects are kept by name and the page's calls are read from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp
{
    public class JavascriptBindingSettings
    {
        /// <summary>
        /// This stub only keeps the setting and nothing reads it, whereas in CefSharp it makes
        /// bound objects reachable from the page without an explicit bind call.
        /// </summary>
        public bool LegacyBindingEnabled { get; set; }
    }

    public class JavascriptObjectRepository
    {
        /// <summary>Every repository with a bound object; the console page calls into the first one that holds the name.</summary>
        static readonly List<JavascriptObjectRepository> repositories = new List<JavascriptObjectRepository>();
        readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

        public object NameConverter { get; set; }

        /// <summary>
        /// The stub ignores isAsync and options, while in CefSharp isAsync chooses between methods
        /// that return promises and synchronous ones, and options carry binder and interceptor
        /// settings.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            lock (repositories)
            {
                objects.Add(name, objectToBind);
                if (repositories.Count == 0) new Thread(ReadPage) { IsBackground = true }.Start();
                if (!repositories.Contains(this)) repositories.Add(this);
            }
        }

        /// <summary>The page's side of the bridge: each line "Name.Method(arg1, arg2)" with JSON arguments calls the bound object.</summary>
        static void ReadPage()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var m = Regex.Match(line, @"^\s*(\w+)\.(\w+)\((.*)\)\s*;?\s*$");
                if (m.Success) Call(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
                else if (line.Trim() != "") Console.WriteLine("page -> SyntaxError: " + line);
            }
        }

        static void Call(string name, string method, string arguments)
        {
            try
            {
                object target = null;
                lock (repositories) repositories.FirstOrDefault(r => r.objects.TryGetValue(name, out target));
                if (target == null) throw new Exception(name + " is not defined");
                var values = JArray.Parse("[" + arguments + "]");
                var info = target.GetType().GetMethods().FirstOrDefault(x => x.Name == method && x.GetParameters().Length == values.Count)
                    ?? throw new Exception(name + "." + method + " is not a function taking " + values.Count + " arguments");
                var result = info.Invoke(target, info.GetParameters().Select((p, i) => values[i].ToObject(p.ParameterType)).ToArray());
                Console.WriteLine("page -> " + (info.ReturnType == typeof(void) ? "undefined" : JsonConvert.SerializeObject(result)));
            }
            catch (Exception ex)
            {
                Console.WriteLine("page -> " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).Message);
            }
        }
    }
}
