/*
 * Keeps one parsed tree of folder, shortcut, clipboard and separator nodes from the shortcuts XML
 * file, and hands back the same instance until the file's last-write time changes. On a change,
 * GetRoot parses the whole document into new nodes, then releases the icons and images held by the
 * old tree before swapping it in. The shared folder icon and image are skipped in that release by
 * reference comparison, so Clear must dispose the tree before dropping them. Missing or malformed
 * attributes fall back to defaults instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace RetroStart
{
    // Caches the shortcut tree behind the global view so opening the menu
    // doesn't parse the XML and re-extract every icon each time. Reloaded
    // only when the file's modification time changes.
    static class ShortcutCache
    {
        /// <summary>
        /// Null until the first load and again after Clear; with the timestamp it decides whether
        /// GetRoot parses again.
        /// </summary>
        static FolderNode _root;
        static System.DateTime _lastWriteUtc;

        // Shared stand-ins for folder entries. Nodes may reference them, so
        // disposing the tree leaves them alone.
        public static Icon FolderIcon;
        public static Image FolderImage;

        public static FolderNode GetRoot()
        {
            DateTime writeTime = File.GetLastWriteTimeUtc(App.ShortcutsPath);
            if (_root != null && writeTime == _lastWriteUtc)
                return _root;

            // Parsing happens before the old tree is touched, so if loading throws, _root and the
            // timestamp stay as they were.
            XDocument doc = XDocument.Load(App.ShortcutsPath);
            FolderNode fresh = doc.Root != null
                ? CreateFolder(doc.Root, RootName(doc.Root))
                : new FolderNode("Root", new List<Node>());
            if (_root != null)
                DisposeTree(_root);
            _root = fresh;
            _lastWriteUtc = writeTime;
            return fresh;
        }

        public static void Clear()
        {
            if (_root != null)
            {
                DisposeTree(_root);
                _root = null;
            }
            // The shared icon and image go after the tree, because DisposeTree recognises them by
            // comparing against these fields; nulling them first would let nodes that reference
            // them dispose them.
            if (FolderIcon != null)
            {
                FolderIcon.Dispose();
                FolderIcon = null;
            }
            if (FolderImage != null)
            {
                FolderImage.Dispose();
                FolderImage = null;
            }
        }

        // Icons are extracted once per shortcut during parsing; disposing the
        // tree must take every one of them along, once each.
        static void DisposeTree(FolderNode root)
        {
            // Only the root's children and their subtrees are collected, not the root node itself.
            List<Node> all = new List<Node>();
            Collect(root.Children, all);
            foreach (Node n in all)
            {
                // Reference comparison spares the shared icon; nulling the field afterwards leaves
                // no node pointing at a disposed object.
                if (n.Icon != FolderIcon)
                    n.Icon?.Dispose();
                n.Icon = null;
                // Per-folder image, or one per shortcut/clipboard item.
                if (n.Image != FolderImage)
                    n.Image?.Dispose();
                n.Image = null;
            }
        }

        static void Collect(List<Node> items, List<Node> result)
        {
            foreach (Node node in items)
            {
                result.Add(node);
                if (node is FolderNode fn)
                    Collect(fn.Children, result);
            }
        }

        // No Root Name set -> everything shows directly under a root header,
        // like the original plain file.
        static string RootName(XElement root)
        {
            // Whitespace-only counts as unset, so Name="  " gives Root.
            string name = ((string)root.Attribute("Name") ?? "").Trim();
            return name.Length > 0 ? name : "Root";
        }

        static FolderNode CreateFolder(XElement e, string name)
        {
            return new FolderNode(name, ParseChildren(e))
            {
                ImagePath = App.ExpandAppPath((string)e.Attribute("Image") ?? ""),
                IconsOnly = AttrBool(e, "IconsOnly"),
                DisplayName = AttrBool(e, "DisplayName"),
                Columns = AttrInt(e, "Columns"),
                SizeFactor = AttrFloat(e, "SizeFactor", 1f)
            };
        }

        /// <summary>
        /// Only text that parses as true gives true; bool.TryParse ignores case, while a missing
        /// attribute or text like yes gives false.
        /// </summary>
        static bool AttrBool(XElement e, string name)
        {
            return bool.TryParse((string)e.Attribute(name), out bool value) && value;
        }

        static int AttrInt(XElement e, string name)
        {
            // Zero, negatives and unparsable text all become 0, which stands for unset; e.g.
            // Columns="-3" gives 0 and "4" gives 4.
            return int.TryParse((string)e.Attribute(name), out int value) && value > 0 ? value : 0;
        }

        static float AttrFloat(XElement e, string name, float fallback)
        {
            // Invariant culture makes "1.5" parse on every locale while "1,5" fails; non-positive
            // values also take the fallback, so "0" gives 1.
            return float.TryParse((string)e.Attribute(name), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out float value) && value > 0f ? value : fallback;
        }

        static List<Node> ParseChildren(XElement parent)
        {
            List<Node> result = new List<Node>();
            foreach (XElement child in parent.Elements())
            {
                // Folder, Clipboard and Shortcut match case-sensitively; Separator is matched
                // ignoring case in the default branch, and any other element is skipped.
                switch (child.Name.LocalName)
                {
                    case "Folder":
                        string fName = (string)child.Attribute("Name") ?? "(unnamed)";
                        result.Add(CreateFolder(child, fName));
                        break;
                    case "Clipboard":
                        result.Add(new ClipboardNode(
                            (string)child.Attribute("Name") ?? "(unnamed)",
                            (string)child.Attribute("Text") ?? "")
                        {
                            ImagePath = App.ExpandAppPath((string)child.Attribute("Image") ?? "")
                        });
                        break;
                    case "Shortcut":
                        string tp = (string)child.Attribute("Path") ?? "";
                        // A shortcut without a usable Path is dropped, while folders and clipboard
                        // items fall back to (unnamed) and empty text.
                        if (string.IsNullOrWhiteSpace(tp))
                            break;
                        result.Add(new ShortcutNode(
                            (string)child.Attribute("Name") ?? "(unnamed)",
                            App.ExpandAppPath(tp),
                            App.ExpandAppPath((string)child.Attribute("Args") ?? ""),
                            App.ExpandAppPath((string)child.Attribute("StartIn") ?? ""))
                        {
                            ImagePath = App.ExpandAppPath((string)child.Attribute("Image") ?? "")
                        });
                        break;
                    default:
                        if (child.Name.LocalName.Equals("Separator", StringComparison.OrdinalIgnoreCase))
                            result.Add(new SeparatorNode());
                        break;
                }
            }
            return result;
        }
    }
}
