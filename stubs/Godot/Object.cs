// Stand-in for the Godot 3 engine's C# API (not the engine): Object, resources, GD, OS and Engine,
// with only the members that the project and its start call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Godot
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExportAttribute : Attribute { }

    public class Object
    {
        const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        readonly List<(string signal, Object target, string method)> connections = new List<(string, Object, string)>();

        // Fields and properties by name, private ones and those of base classes too.
        MemberInfo Member(string name)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var member = (MemberInfo)type.GetField(name, Members) ?? type.GetProperty(name, Members);
                if (member != null) return member;
            }
            return null;
        }

        public object Get(string property) => Member(property) switch
        {
            FieldInfo field => field.GetValue(this),
            PropertyInfo prop => prop.GetValue(this),
            _ => null
        };

        public void Set(string property, object value)
        {
            if (Member(property) is FieldInfo field) field.SetValue(this, value);
            else (Member(property) as PropertyInfo)?.SetValue(this, value);
        }

        public object Call(string method, params object[] args)
        {
            try
            {
                return GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Duplicate connections are appended and each is called on every emit; Godot refuses a
        /// second identical connection.
        /// </summary>
        public void Connect(string signal, Object target, string method) => connections.Add((signal, target, method));

        public void EmitSignal(string signal, params object[] args)
        {
            foreach (var c in connections.Where(c => c.signal == signal).ToList()) c.target.Call(c.method, args);
        }
    }

    public class Reference : Object { }

    public class Resource : Reference
    {
        public string ResourcePath { get; set; } = "";

        public void TakeOverPath(string path)
        {
            ResourcePath = path;
            ResourceLoader.Loaded[path] = this;
        }
    }

    public static class ResourceLoader
    {
        internal static readonly Dictionary<string, Resource> Loaded = new Dictionary<string, Resource>();

        // A path that no resource took over gives a blank placeholder carrying that path.
        public static T Load<T>(string path) where T : Resource, new()
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Godot gives null for a missing file and throws when the resource is of another type;
            // here a wrong type gives null.
            return Loaded.TryGetValue(path, out var resource) ? resource as T : new T { ResourcePath = path };
        }
    }

    public static class GD
    {
        public static T Load<T>(string path) where T : Resource, new() => ResourceLoader.Load<T>(path);

        public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
    }

    public static class OS
    {
        public static string GetUserDataDir()
        {
            // Godot derives this folder from the project name and the platform, not from this
            // variable.
            var dir = Environment.GetEnvironmentVariable("GODOT_USER_DATA_DIR");
            return string.IsNullOrEmpty(dir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share/godot/app_userdata/Game")
                : dir;
        }
    }

    public static class Engine
    {
        internal static MainLoop MainLoop;

        public static MainLoop GetMainLoop() => MainLoop;
    }
}
