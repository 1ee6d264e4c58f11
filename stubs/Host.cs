// Stand-ins for the services that AMP, the host program, hands to a module: a logger, a config serializer and a feature manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ModuleShared
{
    public class ConsoleLogger : ILogger
    {
        private readonly TextWriter output;

        public ConsoleLogger(TextWriter output = null)
        {
            this.output = output ?? Console.Out;
        }

        public void Info(string message) => Write($"[Info] {message}");
        public void Warning(string message) => Write($"[Warning] {message}");
        public void ConsoleOutput(string message) => Write($"[Console] {message}");

        // Lines come from several threads; a caller that reads the writer locks it too.
        private void Write(string line)
        {
            lock (output) output.WriteLine(line);
        }
    }

    // Makes a new settings object and applies each "Section.Field=Value" line of the file to it.
    public class FileConfigSerializer : IConfigSerializer
    {
        private readonly string file;

        public FileConfigSerializer(string file)
        {
            this.file = file;
        }

        public T Load<T>(string name, bool create)
        {
            T settings = Activator.CreateInstance<T>();
            if (file == null || !File.Exists(file)) return settings;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] keyValue = line.Split('=', 2);
                string[] path = keyValue[0].Trim().Split('.');
                if (keyValue.Length < 2 || path.Length != 2) continue;
                object section = typeof(T).GetField(path[0])?.GetValue(settings);
                FieldInfo field = section?.GetType().GetField(path[1]) ?? throw new ArgumentException($"Unknown setting {keyValue[0]} in {file}");
                string value = keyValue[1].Trim();
                field.SetValue(section, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, value, true) : Convert.ChangeType(value, field.FieldType));
            }
            return settings;
        }
    }

    // Hands out one instance of each feature type.
    public class FeatureManager : IFeatureManager
    {
        private readonly Dictionary<Type, object> features = new Dictionary<Type, object>();

        public T RequestFeature<T>()
        {
            lock (features)
            {
                if (!features.TryGetValue(typeof(T), out object feature))
                {
                    features[typeof(T)] = feature = Activator.CreateInstance<T>();
                }
                return (T)feature;
            }
        }
    }
}
