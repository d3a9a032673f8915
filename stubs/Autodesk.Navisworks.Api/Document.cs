// Stand-in of the CAD host's API (Navisworks): the document, its selection, grids and saved
// items, only the members the plug-in uses. Not the host's code; OpenFile reads a scene file
// (see SceneReader.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api.Clash;

namespace Autodesk.Navisworks.Api
{
    public class Document
    {
        internal Document()
        {
            ActiveView = new View(this);
        }

        public string Title { get; internal set; } = "";
        public string FileName { get; internal set; } = "";
        public string CurrentFileName { get; internal set; } = "";
        public Units Units { get; internal set; } = Units.Meters;
        public ModelCollection Models { get; internal set; } = new ModelCollection();
        public DocumentSavedItems SelectionSets { get; internal set; } = new DocumentSavedItems();
        public DocumentSavedItems SavedViewpoints { get; internal set; } = new DocumentSavedItems();
        public DocumentSelection CurrentSelection { get; } = new DocumentSelection();
        public Viewpoint CurrentViewpoint { get; } = new Viewpoint();
        public View ActiveView { get; internal set; }
        public DocumentGrids Grids { get; } = new DocumentGrids();

        internal ClashData Clash { get; set; } = new ClashData();

        public ClashData GetClash() => Clash;

        /// <summary>Makes the scene file's content the document's content.</summary>
        public void OpenFile(string fileName) => SceneReader.Read(this, Path.GetFullPath(fileName));
    }

    public class DocumentSelection
    {
        private readonly List<ModelItem> _items = new List<ModelItem>();

        public event EventHandler Changed;

        /// <summary>A copy of the selected items.</summary>
        public ModelItemCollection SelectedItems
        {
            get
            {
                var copy = new ModelItemCollection();
                copy.AddRange(_items);
                return copy;
            }
        }

        public void CopyFrom(IEnumerable<ModelItem> items)
        {
            var list = items.ToList();
            _items.Clear();
            _items.AddRange(list);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Clear() => CopyFrom(new ModelItem[0]);
    }

    public class DocumentGrids
    {
        /// <summary>Null when the document has no grid.</summary>
        public GridSystem ActiveSystem { get; internal set; }
    }

    public class GridSystem
    {
        internal List<GridLevel> Levels { get; } = new List<GridLevel>();
        internal List<(string Name, double X, double Y)> Intersections { get; } = new List<(string, double, double)>();

        /// <summary>
        /// The intersection nearest the point in plan, on the highest level at or below the point
        /// (the lowest level when the point is below all); null without intersections.
        /// </summary>
        public GridIntersection ClosestIntersection(Point3D point)
        {
            if (Intersections.Count == 0) return null;
            var nearest = Intersections.OrderBy(i => Math.Pow(i.X - point.X, 2) + Math.Pow(i.Y - point.Y, 2)).First();
            var levels = Levels.OrderBy(l => l.Elevation).ToList();
            return new GridIntersection
            {
                DisplayName = nearest.Name,
                Level = levels.LastOrDefault(l => l.Elevation <= point.Z) ?? levels.FirstOrDefault(),
            };
        }
    }

    public class GridIntersection
    {
        public string DisplayName { get; internal set; }
        public GridLevel Level { get; internal set; }
    }

    public class GridLevel
    {
        public string DisplayName { get; internal set; }
        internal double Elevation { get; set; }
    }

    // ── Saved items: folders, selection sets, saved viewpoints, clash tests ──

    public class SavedItem
    {
        public string DisplayName { get; set; }
        public Guid Guid { get; internal set; } = Guid.NewGuid();

        internal virtual SavedItem CreateCopy()
        {
            var copy = (SavedItem)MemberwiseClone();
            copy.Guid = Guid.NewGuid();
            return copy;
        }
    }

    public class SavedItemCollection : List<SavedItem>
    {
    }

    public class GroupItem : SavedItem
    {
        public SavedItemCollection Children { get; private set; } = new SavedItemCollection();

        internal override SavedItem CreateCopy()
        {
            var copy = (GroupItem)base.CreateCopy();
            copy.Children = new SavedItemCollection();
            copy.Children.AddRange(Children.Select(c => c.CreateCopy()));
            return copy;
        }
    }

    public class FolderItem : GroupItem
    {
    }

    /// <summary>The tree of the document's selection sets or saved viewpoints.</summary>
    public class DocumentSavedItems
    {
        public FolderItem RootItem { get; } = new FolderItem();
    }

    public class SelectionSet : SavedItem
    {
        public ModelItemCollection ExplicitModelItems { get; } = new ModelItemCollection();
        public Search Search { get; internal set; }
        public bool HasExplicitModelItems => ExplicitModelItems.Count > 0;
        public bool HasSearch => Search != null;
    }

    /// <summary>Finds the items that have a property (category and property by name or display name), with a given value when one is set.</summary>
    public class Search
    {
        internal string Category { get; set; }
        internal string Property { get; set; }
        internal string Value { get; set; }

        /// <summary>The stand-in does not use the flag.</summary>
        public ModelItemCollection FindAll(Document document, bool flag)
        {
            var found = new ModelItemCollection();
            found.AddRange(document.Models.RootItems.SelectMany(r => r.DescendantsAndSelf).Where(Matches));
            return found;
        }

        private bool Matches(ModelItem item) => item.PropertyCategories
            .Where(c => c.Name == Category || c.DisplayName == Category)
            .SelectMany(c => c.Properties)
            .Any(p => (p.Name == Property || p.DisplayName == Property) && (Value == null || p.Value.ToDisplayString() == Value));
    }

    public class SavedViewpoint : SavedItem
    {
        public Viewpoint Viewpoint { get; internal set; }
        public List<Comment> Comments { get; } = new List<Comment>();
        public bool ContainsVisibilityOverrides { get; internal set; }
    }

    public enum CommentStatus
    {
        New,
        Active,
        Approved,
        Resolved
    }

    public class Comment
    {
        public string Author { get; internal set; }
        public string Body { get; internal set; }
        public DateTime CreationDate { get; internal set; }
        public CommentStatus Status { get; internal set; }
    }

    /// <summary>A selection made of selection sets or of explicit items.</summary>
    public class ModelSelection
    {
        internal ModelItemCollection Items { get; } = new ModelItemCollection();

        public List<SelectionSource> SelectionSources { get; } = new List<SelectionSource>();
        public bool HasSelectionSources => SelectionSources.Count > 0;

        public ModelItemCollection GetSelectedItems()
        {
            var copy = new ModelItemCollection();
            copy.AddRange(Items);
            return copy;
        }
    }

    /// <summary>A selection set named as a source; its text is the set's path in the set tree.</summary>
    public class SelectionSource
    {
        internal string SetName { get; set; }

        public override string ToString() => "lcop_selection_set_tree\\" + SetName;
    }
}
