/*
 * Stand-in for the game's mod loading, not the game itself: reads a mod folder (About, Defs, keyed
 * English strings), creates each Mod subclass, runs every [StaticConstructorOnStartup] class, and
 * keeps mod settings as XML files in the config folder. Also the log, translation and text helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
        public static void Error(string text) => Console.WriteLine("error: " + text);
    }

    public static class GenFilePaths
    {
        /// <summary>A setting of the stand-in: Config/ under the current directory unless set.</summary>
        public static string ConfigFolderPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Config");
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string text) => string.IsNullOrEmpty(text);

        public static string CapitalizeFirst(this string text)
        {
            return text.NullOrEmpty() ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        /// <summary>A missing key comes back as the key itself.</summary>
        public static string Translate(this string key)
        {
            return Keyed.TryGetValue(key, out string text) ? text : key;
        }

        public static string Translate(this string key, object arg0)
        {
            return key.Translate().Replace("{0}", Convert.ToString(arg0, CultureInfo.InvariantCulture));
        }
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public ModContentPack Content { get; }

        public Mod(ModContentPack content)
        {
            Content = content;
        }

        /// <summary>Creates T once, loading it from its file in the config folder when there is one.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                T settings = new T { Mod = this };
                modSettings = settings;
                string path = settings.FilePath;
                if (File.Exists(path))
                {
                    Scribe.LoadFile(path, settings.ExposeData);
                }
            }
            return (T)modSettings;
        }

        public void WriteSettings() => modSettings?.Write();

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }

    public abstract class ModSettings
    {
        public Mod Mod;

        internal string FilePath => Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + Mod.Content.PackageId + "_" + GetType().Name + ".xml");

        public virtual void ExposeData()
        {
        }

        public void Write()
        {
            Scribe.SaveFile(FilePath, "SettingsBlock", ExposeData);
        }
    }

    public static class LoadedModManager
    {
        public static readonly List<Mod> RunningMods = new List<Mod>();

        private static bool defsLoaded;

        /// <summary>
        /// Loads the game's defs, then the mod folder, creates the mods' Mod subclasses and runs
        /// their static constructors on startup, in the game's order. As the game loads its defs
        /// and strings once a run, a later Start in the same process only creates the mods again.
        /// </summary>
        public static ModContentPack Start(string modFolder, params Assembly[] modAssemblies)
        {
            RunningMods.Clear();
            XmlDocument about = new XmlDocument();
            about.Load(Path.Combine(modFolder, "About", "About.xml"));
            ModContentPack content = new ModContentPack
            {
                RootDir = modFolder,
                PackageId = about.DocumentElement["packageId"]?.InnerText,
                Name = about.DocumentElement["name"]?.InnerText
            };
            if (!defsLoaded)
            {
                defsLoaded = true;
                GameDefs.Load();
                LoadDefsAndStrings(modFolder, modAssemblies);
            }

            foreach (Type type in modAssemblies.SelectMany(a => a.GetTypes()))
            {
                if (type.IsSubclassOf(typeof(Mod)) && !type.IsAbstract)
                {
                    RunningMods.Add((Mod)Activator.CreateInstance(type, content));
                }
            }
            foreach (Type type in modAssemblies.SelectMany(a => a.GetTypes()))
            {
                if (type.IsDefined(typeof(StaticConstructorOnStartupAttribute)))
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }
            return content;
        }

        private static void LoadDefsAndStrings(string modFolder, Assembly[] modAssemblies)
        {
            List<Assembly> assemblies = new List<Assembly> { typeof(Def).Assembly };
            assemblies.AddRange(modAssemblies);
            string defsFolder = Path.Combine(modFolder, "Defs");
            if (Directory.Exists(defsFolder))
            {
                foreach (string file in Directory.GetFiles(defsFolder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    new XmlDefLoader(assemblies).LoadFile(file);
                }
            }

            string keyedFolder = Path.Combine(modFolder, "Languages", "English", "Keyed");
            if (Directory.Exists(keyedFolder))
            {
                foreach (string file in Directory.GetFiles(keyedFolder, "*.xml"))
                {
                    XmlDocument keyed = new XmlDocument();
                    keyed.Load(file);
                    foreach (XmlElement entry in keyed.DocumentElement.ChildNodes.OfType<XmlElement>())
                    {
                        Translator.Keyed[entry.Name] = entry.InnerText;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads a Defs XML file: each element under the root is a def of the type it names (or of its
    /// Class attribute); child elements set the fields of that name, and li elements fill lists.
    /// </summary>
    internal class XmlDefLoader
    {
        private readonly List<Assembly> assemblies;

        public XmlDefLoader(List<Assembly> assemblies)
        {
            this.assemblies = assemblies;
        }

        public void LoadFile(string path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(path);
            foreach (XmlElement element in document.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                // Abstract, Name and ParentName attributes are ignored here, so every element
                // becomes a def of its own with no inherited fields, unlike RimWorld's XML def
                // inheritance.
                Type defType = ResolveType(element.Name);
                object def = ParseValue(defType, element);
                typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("Add").Invoke(null, new[] { def });
            }
        }

        private Type ResolveType(string name)
        {
            foreach (Assembly assembly in assemblies)
            {
                Type type = assembly.GetTypes().FirstOrDefault(t => t.FullName == name || t.Name == name);
                if (type != null)
                {
                    return type;
                }
            }
            throw new InvalidOperationException("no type named " + name);
        }

        private object ParseValue(Type type, XmlElement element)
        {
            string className = element.GetAttribute("Class");
            if (!className.NullOrEmpty())
            {
                type = ResolveType(className);
            }
            string text = element.InnerText.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(Type)) return ResolveType(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XmlElement item in element.ChildNodes.OfType<XmlElement>())
                {
                    list.Add(ParseValue(type.GetGenericArguments()[0], item));
                }
                return list;
            }

            // A field whose type is a def gets a new empty def built from child elements, not the
            // def named by the element's text, unlike RimWorld, which resolves such references by
            // defName.
            object value = Activator.CreateInstance(type);
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = type.GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? throw new InvalidOperationException(type.Name + " has no field " + child.Name);
                field.SetValue(value, ParseValue(field.FieldType, child));
            }
            return value;
        }
    }
}
