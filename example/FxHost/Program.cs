// FxHost: the host's part, in short. Loads the plug-in DLLs named on the command line, creates each
// IDeviceRepository and prints its events, then runs one command per line from standard input on the
// first connected device (or the first device), until EOF or "quit".
//
//     mono FxHost.exe plugin.dll [plugin.dll ...] < commands.txt
//
// Output, one line each:
//   DeviceConnected [<name>], DeviceDisconnected [<name>]   repository events
//   SendMessage <message>, ConfigurationChanged <element>, ModeChanged <mode>
//   Result: <Result>     what a method returned, when it returns a Result
//   <param>: <json>      each out parameter, after the Result
//   Return: <json>       any other return value; "Done" after a void method
//   <Property>: <json>   a property read
//   Error: <text>        a bad command or argument, or an exception from the plug-in
//
// Commands. A member is looked up on LightingManager, MacroManager, MacroModeProvider, SettingsManager,
// ProfileManager and then Device (the IDeviceManager), first match wins; prefix the
// manager to choose, e.g. Device.GetPredefinedAnimations.
//   devices                       prints "Devices: <n>", then "Device <i>: <json>" for each
//   message some text             IDeviceManager.MessageRecived("some text")
//   sleep 500                     waits 500 ms, so that asynchronous output can arrive
//   quit                          ends the run (so does EOF; empty lines and lines starting with # are skipped)
//   Initialize                    (also Release, GetLeds, GetGroups, GetLightingCapabilites, GetKeys, ...)
//   IsConnected                   (also CurrentMode, MacroModesCount, Colors, ConnectionMode, ...)
//   StartAnimation 3
//   SetGlobalBrightnessLevel 50 true          (optional parameters may be left out)
//   SetColorsForMacroModes [16711680,65280,255]
//   PlayAnimation {"ID":1,"Name":"red","Sequence":[{"PlayOnEvent":"Static","IsLooped":true,"LEDs":[0,1],"Actions":[{"Effect":"Color","Brightness":100,"Color":[16711680],"Tempo":0,"Duration":1000}]}]}
//   SetDefaultPredefinedAnimation {"ID":2,"Name":"wave","Direction":"LeftToRight","LEDs":[0],"Colors":[255],"Tempo":3}
//   SetKeyActions [{"KeyID":1,"ActionPerMode":[{"ModeID":0,"Macro":{"$type":"TextBlock","Name":"t","ActionType":"TextBlock","Text":"hi"}}]}] false
//   SetMode 2
//   ApplySettings {"Key":"Value"}
//   SaveProfile {"ID":1,"Name":"p","MacroModesColors":[255],"MacroProfile":{"KeyActions":[]}}
//
// Arguments are separated by spaces. Ints, bools, strings and enums (by name or number, flags as
// "Morph,Pulse") are written plainly, a string with spaces as a JSON string, anything else as JSON on
// the same line, read into the SOLRATRA.FX.Core types through their largest constructor. Polymorphic values
// (KeyAction, MacroEvent) name their class in "$type", by its short name:
//   {"$type":"Keystroke","Name":"k","ActionType":"Keystroke","RepeatOption":"None","Delay":0,"Events":[{"$type":"KeyboardEvent","VirtualKey":65,"Msg":256,"KeyName":"A"},{"$type":"TimeSpanEvent","Milliseconds":50}]}
//   {"$type":"Macro", ...same as Keystroke...}
//   {"$type":"TextBlock","Name":"t","ActionType":"TextBlock","RepeatOption":"None","Delay":0,"Text":"hi"}
//   {"$type":"Shortcut","Name":"s","ActionType":"Shorcut","Path":"notepad.exe"}
//   {"$type":"CustomAction","ID":"00000000-0000-0000-0000-000000000001","Name":"c","TargetKeys":[1,2],"Description":"d"}
// Output uses the same convention (enums by name), so printed key actions can be given back as input.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;
using SOLRATRA.FX.Core.Profile;
using SOLRATRA.FX.Core.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace FxHost
{
    class Program
    {
        static readonly Assembly Core = typeof(IDeviceManager).Assembly;
        static readonly object Out = new object();
        static readonly object Gate = new object();
        static readonly List<IDeviceRepository> Repositories = new List<IDeviceRepository>();
        static readonly HashSet<(Type, object)> Watched = new HashSet<(Type, object)>();

        // Where a command's member is looked up, in this order; the first name qualifies a command.
        static readonly (string Name, Type Type, Func<IDeviceManager, object> Target)[] Managers =
        {
            ("LightingManager", typeof(ILightingManager), d => d.LightingManager),
            ("MacroManager", typeof(IMacroManager), d => d.MacroManager),
            ("MacroManager", typeof(IMacroManager2), d => d.MacroManager),
            ("MacroModeProvider", typeof(IMacroModeProvider), d => d.MacroModeProvider),
            ("SettingsManager", typeof(ISettingsManager), d => d.SettingsManager),
            ("ProfileManager", typeof(IProfileManager), d => (d as IDeviceManager2)?.ProfileManager),
            ("Device", typeof(IDeviceManager), d => d),
            ("Device", typeof(IDeviceManager2), d => d),
            ("Device", typeof(IDeviceManager3), d => d),
            ("Device", typeof(IDeviceManager4), d => d),
        };

        static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            MetadataPropertyHandling = MetadataPropertyHandling.ReadAhead,
            SerializationBinder = new ShortNameBinder(),
            ContractResolver = new CoreContractResolver(),
            Converters = { new StringEnumConverter() },
        };

        static void Main(string[] args)
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            if (args.Length == 0)
            {
                Console.WriteLine("USAGE : FxHost.exe plugin.dll [plugin.dll ...]");
                Environment.Exit(1);
            }
            foreach (string path in args)
            {
                try
                {
                    Type type = Assembly.LoadFrom(path).GetExportedTypes()
                        .FirstOrDefault(t => !t.IsAbstract && typeof(IDeviceRepository).IsAssignableFrom(t))
                        ?? throw new TypeLoadException("no public IDeviceRepository");
                    var repository = (IDeviceRepository)Activator.CreateInstance(type);
                    lock (Gate)
                    {
                        Repositories.Add(repository);
                    }
                    repository.DeviceConnected += sender => { Print("DeviceConnected" + NameOf(sender)); Watch(); };
                    repository.DeviceDisconnected += sender => { Print("DeviceDisconnected" + NameOf(sender)); Watch(); };
                }
                catch (Exception ex)
                {
                    Print("Error: " + path + ": " + ex.Message);
                }
            }

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Watch();
                    Run(line.Trim());
                }
                catch (Exception ex)
                {
                    Exception inner = (ex as TargetInvocationException)?.InnerException ?? ex;
                    Print("Error: " + inner.GetType().Name + ": " + inner.Message);
                }
            }
            // Plug-ins may leave foreground threads running.
            Environment.Exit(0);
        }

        static void Run(string line)
        {
            if (line.Length == 0 || line.StartsWith("#"))
            {
                return;
            }
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? string.Empty : line.Substring(space + 1);
            List<IDeviceManager> devices = AllDevices();
            switch (command)
            {
                case "sleep":
                    Thread.Sleep(int.Parse(rest.Trim()));
                    return;
                case "devices":
                    Print("Devices: " + devices.Count);
                    for (int i = 0; i < devices.Count; i++)
                    {
                        Print("Device " + i + ": " + ToJson(Describe(devices[i]), typeof(Dictionary<string, object>)));
                    }
                    return;
            }

            IDeviceManager device = devices.FirstOrDefault(d => Try(() => d.IsConnected)) ?? devices.FirstOrDefault();
            if (device == null)
            {
                Print("Error: no device");
                return;
            }
            if (command == "message")
            {
                device.MessageRecived(rest);
                Print("Done");
                return;
            }

            int dot = command.LastIndexOf('.');
            string qualifier = dot < 0 ? null : command.Substring(0, dot);
            string name = command.Substring(dot + 1);
            foreach (var manager in Managers.Where(m => qualifier == null || string.Equals(m.Name, qualifier, StringComparison.OrdinalIgnoreCase)))
            {
                MemberInfo member = manager.Type.GetMember(name, MemberTypes.Method | MemberTypes.Property,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase).FirstOrDefault();
                if (member == null)
                {
                    continue;
                }
                object target = Try(() => manager.Target(device));
                if (!manager.Type.IsInstanceOfType(target))
                {
                    Print("Error: no " + manager.Type.Name + " on this device");
                }
                else if (member is PropertyInfo property)
                {
                    Print(property.Name + ": " + ToJson(property.GetValue(target), property.PropertyType));
                }
                else
                {
                    Invoke((MethodInfo)member, target, Split(rest));
                }
                return;
            }
            Print("Error: unknown command " + command);
        }

        static void Invoke(MethodInfo method, object target, List<string> words)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            int next = 0;
            foreach (ParameterInfo p in parameters.Where(p => !p.IsOut))
            {
                if (next < words.Count)
                {
                    values[p.Position] = Parse(words[next++], p.ParameterType);
                }
                else if (p.HasDefaultValue)
                {
                    values[p.Position] = p.DefaultValue;
                }
                else
                {
                    throw new ArgumentException("missing argument " + p.Name);
                }
            }
            if (next < words.Count)
            {
                throw new ArgumentException("too many arguments");
            }

            object result = method.Invoke(target, values);
            if (method.ReturnType == typeof(Result))
            {
                Print("Result: " + result);
            }
            else
            {
                Print(method.ReturnType == typeof(void) ? "Done" : "Return: " + ToJson(result, method.ReturnType));
            }
            foreach (ParameterInfo p in parameters.Where(p => p.IsOut))
            {
                Print(p.Name + ": " + ToJson(values[p.Position], p.ParameterType.GetElementType()));
            }
        }

        static object Parse(string word, Type type)
        {
            if (type == typeof(string))
            {
                return word.StartsWith("\"") ? JsonConvert.DeserializeObject<string>(word) : word;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, word, true);
            }
            if (type.IsPrimitive)
            {
                return Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
            }
            return JsonConvert.DeserializeObject(word, type, Json);
        }

        // Splits at spaces, keeping a JSON object, array or string whole.
        static List<string> Split(string text)
        {
            var words = new List<string>();
            int i = 0;
            while (true)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i]))
                {
                    i++;
                }
                if (i >= text.Length)
                {
                    return words;
                }
                int start = i;
                if ("{[\"".IndexOf(text[i]) >= 0)
                {
                    int depth = 0;
                    bool quoted = false;
                    for (; i < text.Length; i++)
                    {
                        char c = text[i];
                        if (quoted)
                        {
                            if (c == '\\') i++;
                            else if (c == '"') quoted = false;
                        }
                        else if (c == '"') quoted = true;
                        else if (c == '{' || c == '[') depth++;
                        else if (c == '}' || c == ']') depth--;
                        if (!quoted && depth == 0)
                        {
                            i++;
                            break;
                        }
                    }
                }
                else
                {
                    while (i < text.Length && !char.IsWhiteSpace(text[i]))
                    {
                        i++;
                    }
                }
                words.Add(text.Substring(start, Math.Min(i, text.Length) - start));
            }
        }

        static List<IDeviceManager> AllDevices()
        {
            IDeviceRepository[] repositories;
            lock (Gate)
            {
                repositories = Repositories.ToArray();
            }
            return repositories.SelectMany(r => Try(() => r.Devices?.ToList()) ?? new List<IDeviceManager>()).ToList();
        }

        // Subscribes once to each device's events, and to its mode provider's.
        static void Watch()
        {
            foreach (IDeviceManager device in AllDevices())
            {
                IMacroModeProvider modes = Try(() => device.MacroModeProvider);
                lock (Gate)
                {
                    if (Watched.Add((typeof(IDeviceManager), device)))
                    {
                        device.SendMessage += (sender, message) => Print("SendMessage " + message);
                        device.ConfigurationChanged += (sender, element) => Print("ConfigurationChanged " + element);
                    }
                    if (modes != null && Watched.Add((typeof(IMacroModeProvider), modes)))
                    {
                        modes.ModeChanged += (sender, mode) => Print("ModeChanged " + mode);
                    }
                }
            }
        }

        static Dictionary<string, object> Describe(IDeviceManager device)
        {
            var info = new Dictionary<string, object>();
            foreach (string name in new[] { "Name", "Model", "VID", "PID", "DeviceType", "IsConnected", "Instance", "SupportedInterfaces", "ConnectionMode" })
            {
                Type type = name == "ConnectionMode" ? typeof(IDeviceManager3) : typeof(IDeviceManager);
                if (type.IsInstanceOfType(device))
                {
                    info[name] = Try(() => type.GetProperty(name).GetValue(device));
                }
            }
            return info;
        }

        static string NameOf(object sender)
        {
            return sender is IDeviceManager device ? " " + Try(() => device.Name) : string.Empty;
        }

        static string ToJson(object value, Type type)
        {
            return JsonConvert.SerializeObject(value, type, Json);
        }

        static T Try<T>(Func<T> get)
        {
            try
            {
                return get();
            }
            catch
            {
                return default(T);
            }
        }

        static void Print(string text)
        {
            lock (Out)
            {
                try
                {
                    Console.WriteLine(text);
                }
                catch (IOException)
                {
                    // Whoever reads the output has gone.
                    Environment.Exit(1);
                }
            }
        }

        // "$type" names a SOLRATRA.FX.Core class by its short name (or full name); no other type is accepted.
        class ShortNameBinder : ISerializationBinder
        {
            public Type BindToType(string assemblyName, string typeName)
            {
                return Core.GetTypes().FirstOrDefault(t => t.Name == typeName || t.FullName == typeName)
                    ?? throw new JsonSerializationException("unknown $type " + typeName);
            }

            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = null;
                typeName = serializedType.Assembly == Core ? serializedType.Name : serializedType.FullName;
            }
        }

        // Builds SOLRATRA.FX.Core objects through their largest constructor, so that get-only members are set too.
        class CoreContractResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                ConstructorInfo constructor = objectType.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
                if (objectType.Assembly == Core && constructor != null && constructor.GetParameters().Length > 0)
                {
                    contract.OverrideCreator = args => constructor.Invoke(args);
                    contract.CreatorParameters.Clear();
                    foreach (JsonProperty parameter in CreateConstructorParameters(constructor, contract.Properties))
                    {
                        contract.CreatorParameters.Add(parameter);
                    }
                }
                return contract;
            }
        }
    }
}
