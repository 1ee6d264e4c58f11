// Stand-in for AMP's ModuleShared API (CubeCoders' Application Management Panel), which no registry serves.
// It holds only the members that TheForestModule calls, written from those calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace ModuleShared
{
    public enum SupportedOS { Windows, Linux }

    public enum ApplicationState { Stopped, Starting, Running, Restarting, Killing, Updating, Failed }

    public enum ActionResult { Success, Failure }

    public class RunningTask
    {
        public static readonly RunningTask Success = new RunningTask();
        public static readonly RunningTask Failure = new RunningTask();
    }

    public interface ILogger
    {
        void Info(string message);
        void Warning(string message);
        void ConsoleOutput(string message);
    }

    public interface IConfigSerializer
    {
        T Load<T>(string name, bool create);
    }

    public interface IFeatureManager
    {
        T RequestFeature<T>();
    }

    public interface IRunningTasksManager { }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        RunningTask Update();
    }

    public interface IHasReadableConsole
    {
        ConsoleEntry[] GetConsoleEntries();
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string message);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
        int MaxUsers { get; }
    }

    public class SimpleUser { }

    public class UserEventArgs : EventArgs { }

    public class ConsoleEntry
    {
        public string Source { get; set; } = "Console";
        public string Contents { get; set; }
    }

    public class WebMethodsBase { }

    public abstract class AppModule
    {
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
        public abstract void PostInit();
        public abstract IEnumerable<SettingStore> SettingStores { get; }
    }

    public static class Utilities
    {
        public static IEnumerable<T> EnumerableFrom<T>(T[] items) => items;
    }

    public static class EventExtensions
    {
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            foreach (EventHandler<T> each in handler?.GetInvocationList() ?? new Delegate[0])
            {
                try { each(sender, args); }
                catch (Exception) { }
            }
        }
    }

    // AMP watches the process itself: the output is always read line by line and the exit always reported.
    public class AMPProcess : Process
    {
        public bool Win32RequiresConsoleAssistant { get; set; }
        public bool Win32CAUnityCompatibility { get; set; }

        public new bool Start()
        {
            StartInfo.RedirectStandardOutput = true;
            StartInfo.RedirectStandardError = true;
            EnableRaisingEvents = true;
            base.Start();
            BeginOutputReadLine();
            BeginErrorReadLine();
            return true;
        }
    }

    public abstract class AppServerBase
    {
        private readonly List<ConsoleEntry> console = new List<ConsoleEntry>();

        public ApplicationState State { get; set; } = ApplicationState.Stopped;
        public AMPProcess ApplicationProcess { get; set; }
        public abstract SupportedOS SupportedOperatingSystems { get; }

        protected AppServerBase(AMPProcess process)
        {
            ApplicationProcess = process;
        }

        public void AddConsoleEntry(ConsoleEntry entry)
        {
            lock (console) console.Add(entry);
        }

        public void InjectOuput(string source, string text)
        {
            AddConsoleEntry(new ConsoleEntry { Source = source, Contents = text });
        }

        // A line that begins "AMP: " is AMP's own message: it is shown as such and the caller shows nothing.
        public bool ProcessOutput(string text)
        {
            if (text == null || !text.StartsWith("AMP: ")) return false;
            InjectOuput("AMP", text.Substring(5));
            return true;
        }

        public ConsoleEntry[] GetConsoleEntries()
        {
            lock (console) return console.ToArray();
        }
    }

    public class SettingSectionStore { }

    public class SettingStore
    {
        // (tag, value) of each tagged setting; with skipFalse, a switch that is off is left out.
        public IEnumerable<KeyValuePair<string, object>> GetAllTaggedValues(bool skipFalse)
        {
            foreach (FieldInfo section in GetType().GetFields().Where(f => typeof(SettingSectionStore).IsAssignableFrom(f.FieldType)))
            {
                object store = section.GetValue(this);
                foreach (FieldInfo field in section.FieldType.GetFields())
                {
                    string tag = field.GetCustomAttribute<WebSetting>()?.Tag;
                    object value = field.GetValue(store);
                    if (!string.IsNullOrEmpty(tag) && !(skipFalse && value is false))
                    {
                        yield return new KeyValuePair<string, object>(tag, value);
                    }
                }
            }
        }
    }

    public static class SelectionSources { }

    [AttributeUsage(AttributeTargets.Class)]
    public class AMPDependencyAttribute : Attribute
    {
        public AMPDependencyAttribute(string name) { }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public class ScheduleableEvent : Attribute
    {
        public ScheduleableEvent(string description) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTask : Attribute
    {
        public ScheduleableTask(string description) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class WebSetting : Attribute
    {
        public string Tag { get; }

        public WebSetting(string name, string description, bool hidden, string tag, string inputType, string placeholder, bool readOnly, string category, string protocol, string suffix, string enumSource)
        {
            Tag = tag;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ProvisionSetting : Attribute
    {
        public ProvisionSetting(string name, string type, object defaultValue) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RelatedSetting : Attribute
    {
        public RelatedSetting(string name) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StoreEncrypted : Attribute
    {
        public StoreEncrypted(bool encrypted) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StringSelectionSource : Attribute
    {
        public StringSelectionSource(Type source, string member, bool allowCustom, bool multiple) { }
    }

    [AttributeUsage(AttributeTargets.Enum)]
    public class WriteAsString : Attribute { }
}
