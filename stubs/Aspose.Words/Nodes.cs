// Stand-in for Aspose.Words (paid licence, not to be used): the document tree ReportHelper and
// WordUtils walk. A document holds paragraphs and tables; a paragraph holds runs and the markers of
// bookmarks and legacy form fields; a table holds rows, a row cells, a cell paragraphs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Words.Fields;
using Aspose.Words.Tables;

namespace Aspose.Words
{
    /// <summary>The licence check: this stand-in holds no licence, so every licence is refused.</summary>
    public class License
    {
        public void SetLicense(Stream stream)
        {
            throw new InvalidOperationException("Aspose.Words licence refused: this is a stand-in that holds no licence.");
        }
    }

    public enum SaveFormat { Docx, Pdf, Jpeg, Png }

    public abstract class Node
    {
        public CompositeNode ParentNode { get; internal set; }
        internal abstract Node CloneNode(bool isCloneChildren);
        public Node Clone(bool isCloneChildren) => CloneNode(isCloneChildren);
    }

    public class NodeCollection : IEnumerable<Node>
    {
        internal readonly List<Node> Items;
        internal NodeCollection(List<Node> items) { Items = items; }
        public int Count => Items.Count;
        public Node this[int index] => Items[index];
        public int IndexOf(Node node) => Items.IndexOf(node);
        public void RemoveAt(int index) { Items[index].ParentNode = null; Items.RemoveAt(index); }
        public IEnumerator<Node> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class NodeCollection<T> : IEnumerable<T> where T : Node
    {
        readonly CompositeNode owner;
        internal NodeCollection(CompositeNode owner) { this.owner = owner; }
        List<T> Items => owner.Children.OfType<T>().ToList();
        public int Count => Items.Count;
        public T this[int index] => Items[index];
        public int IndexOf(T node) => Items.IndexOf(node);
        public void RemoveAt(int index) => owner.Remove(Items[index]);
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public abstract class CompositeNode : Node
    {
        internal readonly List<Node> Children = new List<Node>();
        public NodeCollection ChildNodes => new NodeCollection(Children);

        public Node AppendChild(Node node) => InsertAt(Children.Count, node);

        public Node InsertBefore(Node newChild, Node refChild) => InsertAt(Children.IndexOf(refChild), newChild);

        internal Node InsertAt(int index, Node node)
        {
            node.ParentNode?.Remove(node);
            node.ParentNode = this;
            Children.Insert(index, node);
            return node;
        }

        internal void Remove(Node node)
        {
            Children.Remove(node);
            node.ParentNode = null;
        }

        internal T CloneInto<T>(T copy, bool deep) where T : CompositeNode
        {
            if (deep) foreach (var child in Children) copy.AppendChild(child.CloneNode(true));
            return copy;
        }

        internal IEnumerable<Node> Descendants() => Children.SelectMany(c => new[] { c }.Concat(c is CompositeNode cn ? cn.Descendants() : Enumerable.Empty<Node>()));
    }

    public class Font
    {
        public string Name { get; set; }
        public double Size { get; set; } = 10.5;
    }

    public class Run : Node
    {
        public Run(Document doc) { }
        public Run(Document doc, string text) { Text = text; }
        public string Text { get; set; } = "";
        public Font Font { get; } = new Font();
        internal override Node CloneNode(bool deep) => new Run(null, Text) { Font = { Name = Font.Name, Size = Font.Size } };
    }

    /// <summary>Where a bookmark starts in a paragraph.</summary>
    public class BookmarkStart : Node
    {
        internal BookmarkStart(string name) { Name = name; }
        public string Name { get; }
        internal override Node CloneNode(bool deep) => new BookmarkStart(Name);
    }

    /// <summary>Where a legacy form field stands in a paragraph.</summary>
    public class FormFieldStart : Node
    {
        internal FormFieldStart(string name) { Name = name; }
        public string Name { get; }
        internal override Node CloneNode(bool deep) => new FormFieldStart(Name);
    }

    public class Paragraph : CompositeNode
    {
        public Paragraph(Document doc) { }
        public NodeCollection<Run> Runs => new NodeCollection<Run>(this);
        internal string Text => string.Concat(Children.OfType<Run>().Select(r => r.Text));
        internal override Node CloneNode(bool deep) => CloneInto(new Paragraph(null), deep);
    }

    public class Bookmark
    {
        readonly BookmarkStart start;
        internal Bookmark(BookmarkStart start) { this.start = start; }
        public string Name => start.Name;
        /// <summary>Removes the bookmark, keeping its text.</summary>
        public void Remove() => start.ParentNode?.Remove(start);
    }

    public class BookmarkCollection : IEnumerable<Bookmark>
    {
        readonly List<Bookmark> items;
        internal BookmarkCollection(IEnumerable<BookmarkStart> starts) { items = starts.Select(s => new Bookmark(s)).ToList(); }
        public int Count => items.Count;
        public Bookmark this[int index] => items[index];
        public Bookmark this[string name] => items.FirstOrDefault(b => b.Name == name);
        public IEnumerator<Bookmark> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Range
    {
        readonly CompositeNode node;
        internal Range(CompositeNode node) { this.node = node; }
        public BookmarkCollection Bookmarks => new BookmarkCollection(node.Descendants().OfType<BookmarkStart>());
        public FormFieldCollection FormFields => new FormFieldCollection(node.Descendants().OfType<FormFieldStart>());
    }
}

namespace Aspose.Words.Fields
{
    public class FormField
    {
        readonly FormFieldStart start;
        internal FormField(FormFieldStart start) { this.start = start; }
        public string Name => start.Name;
        /// <summary>Removes the form field, keeping its text.</summary>
        public void Remove() => start.ParentNode?.Remove(start);
    }

    public class FormFieldCollection : IEnumerable<FormField>
    {
        readonly List<FormField> items;
        internal FormFieldCollection(IEnumerable<FormFieldStart> starts) { items = starts.Select(s => new FormField(s)).ToList(); }
        public int Count => items.Count;
        public FormField this[int index] => items[index];
        public FormField this[string name] => items.FirstOrDefault(f => f.Name == name);
        public IEnumerator<FormField> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Aspose.Words.Tables
{
    public enum CellMerge { None, First, Previous }

    public class CellFormat
    {
        public CellMerge HorizontalMerge { get; set; }
    }

    public class Cell : CompositeNode
    {
        public Cell(Document doc) { }
        public Row ParentRow => ParentNode as Row;
        public CellFormat CellFormat { get; } = new CellFormat();
        public NodeCollection<Paragraph> Paragraphs => new NodeCollection<Paragraph>(this);
        internal override Node CloneNode(bool deep)
        {
            var copy = CloneInto(new Cell(null), deep);
            copy.CellFormat.HorizontalMerge = CellFormat.HorizontalMerge;
            return copy;
        }
    }

    public class Row : CompositeNode
    {
        public Row(Document doc) { }
        public Table ParentTable => ParentNode as Table;
        public NodeCollection<Cell> Cells => new NodeCollection<Cell>(this);
        /// <summary>A copy of the row; bookmarks are not copied, so their names stay unique.</summary>
        internal override Node CloneNode(bool deep)
        {
            var copy = CloneInto(new Row(null), deep);
            foreach (var mark in copy.Descendants().OfType<BookmarkStart>().ToList()) mark.ParentNode.Remove(mark);
            return copy;
        }
    }

    public class Table : CompositeNode
    {
        public Table(Document doc) { }
        public NodeCollection<Row> Rows => new NodeCollection<Row>(this);
        internal override Node CloneNode(bool deep) => CloneInto(new Table(null), deep);
    }
}
