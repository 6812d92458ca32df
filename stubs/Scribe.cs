/*
 * Stand-in for the game's Scribe save system, not the game itself: ExposeData methods save to and
 * load from XML files. Loading runs ExposeData twice, in LoadingVars and then in PostLoadInit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Verse
{
    /// <summary>
    /// Saves a game into an XML tree through ExposeData callbacks and loads it back. The mode and
    /// the current node are shared static state, so each EnterNode that succeeds needs an ExitNode.
    /// </summary>
    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        PostLoadInit
    }

    public enum LookMode
    {
        Undefined,
        Value
    }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        private static XmlDocument document;
        internal static XmlElement current;

        public static void SaveFile(string path, string rootName, Action exposeData)
        {
            document = new XmlDocument();
            current = (XmlElement)document.AppendChild(document.CreateElement(rootName));
            mode = LoadSaveMode.Saving;
            try
            {
                exposeData();
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            document.Save(path);
        }

        public static void LoadFile(string path, Action exposeData)
        {
            document = new XmlDocument();
            document.Load(path);
            try
            {
                // There is no ResolvingCrossRefs pass between these two phases, unlike the game.
                foreach (LoadSaveMode phase in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.PostLoadInit })
                {
                    current = document.DocumentElement;
                    mode = phase;
                    exposeData();
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }

        /// <summary>Saving adds the node; loading enters it and returns false when it is missing.</summary>
        public static bool EnterNode(string name)
        {
            XmlElement node = mode == LoadSaveMode.Saving
                ? (XmlElement)current.AppendChild(document.CreateElement(name))
                : current[name];
            if (node == null)
            {
                return false;
            }
            current = node;
            return true;
        }

        public static void ExitNode()
        {
            current = (XmlElement)current.ParentNode;
        }

        internal static object Parse(Type type, string text)
        {
            return type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Values
    {
        /// <summary>A missing element loads as the default.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // A value equal to its default is still written; the game skips it unless forced.
                XmlElement element = Scribe.current.OwnerDocument.CreateElement(label);
                element.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
                Scribe.current.AppendChild(element);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = Scribe.current[label];
                value = element == null ? defaultValue : (T)Scribe.Parse(typeof(T), element.InnerText);
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>Items are li elements; a missing list loads as null.</summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null)
                {
                    return;
                }
                XmlElement element = (XmlElement)Scribe.current.AppendChild(Scribe.current.OwnerDocument.CreateElement(label));
                foreach (T item in list)
                {
                    element.AppendChild(element.OwnerDocument.CreateElement("li")).InnerText = Convert.ToString(item, CultureInfo.InvariantCulture);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = Scribe.current[label];
                list = element?.ChildNodes.OfType<XmlElement>().Select(li => (T)Scribe.Parse(typeof(T), li.InnerText)).ToList();
            }
        }
    }
}
