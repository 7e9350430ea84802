// Stand-in for Android's resource system: ids come from the Resource classes of the loaded
// assemblies, values from the Resources/<assembly>/ folders copied to the output.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Content.Res
{
    static class ResourceFiles
    {
        public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        static Assembly[] Assemblies => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();

        /// <summary>The name that the Resource.KIND class of a loaded assembly gives the id.</summary>
        public static string NameOf(int id, string kind, out Assembly owner)
        {
            foreach (var asm in Assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types.Where(t => t.Name == kind && t.DeclaringType?.Name == "Resource"))
                {
                    var field = t.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id);
                    if (field != null)
                    {
                        owner = asm;
                        return field.Name;
                    }
                }
            }
            throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
        }

        /// <summary>The id of "@+id/name" or "@id/name" in the Resource.Id class of the assembly.</summary>
        public static int IdOf(Assembly owner, string reference)
        {
            var type = owner.GetTypes().First(t => t.Name == "Id" && t.DeclaringType?.Name == "Resource");
            return (int)type.GetField(reference.Substring(reference.IndexOf('/') + 1)).GetValue(null);
        }

        public static string PathOf(Assembly owner, string folder, string name) =>
            Path.Combine(AppContext.BaseDirectory, "Resources", owner.GetName().Name, folder, name);

        public static XElement Load(Assembly owner, string folder, string name) => XElement.Load(PathOf(owner, folder, name + ".xml"));

        /// <summary>
        /// The string's value: the owner's own value first, then any other assembly's, as Android
        /// merges library resources.
        /// </summary>
        public static string GetString(int id)
        {
            var name = NameOf(id, "String", out var owner);
            var dirs = new[] { Path.Combine(AppContext.BaseDirectory, "Resources", owner.GetName().Name) }
                .Concat(Directory.Exists(Path.Combine(AppContext.BaseDirectory, "Resources")) ? Directory.GetDirectories(Path.Combine(AppContext.BaseDirectory, "Resources")) : new string[0]);
            foreach (var dir in dirs.Select(d => Path.Combine(d, "values")).Where(Directory.Exists))
                foreach (var file in Directory.GetFiles(dir, "*.xml"))
                {
                    var value = XElement.Load(file).Elements("string").FirstOrDefault(e => (string)e.Attribute("name") == name);
                    if (value != null)
                        return value.Value;
                }
            throw new Resources.NotFoundException("String resource " + name);
        }
    }

    public class Resources
    {
        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}
