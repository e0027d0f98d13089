/*
 * Defines the menu tree as records: shortcuts, clipboard text, back and separator entries, and
 * folders that hold child nodes plus grid settings. Each Duplicate goes through the record copy
 * constructor, so the copy shares the same Icon, Image and, for folders, the same Children list
 * instance.
 */
using System.Collections.Generic;
using System.Drawing;

namespace RetroStart
{
    abstract internal record Node(string Name)
    {
        public Icon? Icon { get; set; }
        public Image? Image { get; set; }
        public string ImagePath { get; set; } = "";
        public abstract Node Duplicate();
        /// <summary>
        /// Sealed so every derived record shows just Name instead of its generated member listing.
        /// </summary>
        public sealed override string ToString() => Name;
    }

    sealed internal record ShortcutNode(string Name, string Path, string Arguments, string StartIn) : Node(Name)
    {
        public override Node Duplicate() => new ShortcutNode(this);
    }

    sealed internal record FolderNode(string Name, List<Node> Children) : Node(Name)
    {
        public bool IconsOnly { get; set; }

        public bool DisplayName { get; set; }

        public int Columns { get; set; }

        public float SizeFactor { get; set; } = 1f;

        public override Node Duplicate() => new FolderNode(this);
    }

    sealed internal record ClipboardNode(string Name, string Text) : Node(Name)
    {
        public override Node Duplicate() => new ClipboardNode(this);
    }

    sealed internal record BackNode() : Node("..")
    {
        public override Node Duplicate() => new BackNode(this);
    }

    sealed internal record SeparatorNode() : Node("")
    {
        public override Node Duplicate() => new SeparatorNode(this);
    }
}
