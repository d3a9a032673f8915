// Stand-in of the CAD host's API (Navisworks): clash tests, results and groups, only the members
// the plug-in uses. Not the host's code; the tests come from a scene file.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Clash
{
    public class ClashData
    {
        public ClashTestsData TestsData { get; } = new ClashTestsData();
    }

    /// <summary>The clash tests; every edit of the tree goes through these methods.</summary>
    public class ClashTestsData
    {
        internal FolderItem Root { get; } = new FolderItem();

        public SavedItemCollection Tests => Root.Children;

        public void TestsMove(GroupItem oldParent, int oldIndex, GroupItem newParent, int newIndex)
        {
            SavedItem item = oldParent.Children[oldIndex];
            oldParent.Children.RemoveAt(oldIndex);
            newParent.Children.Insert(Math.Min(newIndex, newParent.Children.Count), item);
        }

        public void TestsRemove(GroupItem parent, SavedItem item) => parent.Children.Remove(item);

        /// <summary>Adds a copy of the item (a group with copies of its children) at the end of the parent.</summary>
        public void TestsAddCopy(GroupItem parent, SavedItem item) => parent.Children.Add(item.CreateCopy());

        /// <summary>A copy of the viewpoint saved with the result; null when it has none.</summary>
        public Viewpoint TestsViewpointForResult(ClashResult result) => result.SavedViewpoint?.CreateCopy();
    }

    public class ClashTest : GroupItem
    {
        public ClashSelection SelectionA { get; } = new ClashSelection();
        public ClashSelection SelectionB { get; } = new ClashSelection();
    }

    public class ClashSelection
    {
        public ModelSelection Selection { get; } = new ModelSelection();
    }

    public class ClashResultGroup : GroupItem
    {
    }

    public enum ClashResultStatus
    {
        New,
        Active,
        Reviewed,
        Approved,
        Resolved
    }

    public class ClashResult : SavedItem
    {
        private Point3D _center;

        public ClashResultStatus Status { get; internal set; }
        public ModelItem Item1 { get; internal set; }
        public ModelItem Item2 { get; internal set; }
        public double Distance { get; internal set; }
        public DateTime? CreatedTime { get; internal set; }
        public string AssignedTo { get; internal set; }
        public string ApprovedBy { get; internal set; }
        public List<Comment> Comments { get; } = new List<Comment>();

        internal Viewpoint SavedViewpoint { get; set; }

        public bool HasSavedViewpoint => SavedViewpoint != null;

        /// <summary>The nearest composite item above or at Item1, else Item1 itself.</summary>
        public ModelItem CompositeItem1 => Composite(Item1);
        public ModelItem CompositeItem2 => Composite(Item2);

        /// <summary>The box around both items.</summary>
        public BoundingBox3D BoundingBox => BoundingBox3D.Union(Item1?.BoundingBox(), Item2?.BoundingBox());
        public BoundingBox3D ViewBounds => BoundingBox;

        /// <summary>The centre given by the scene, else the centre of the box.</summary>
        public Point3D Center
        {
            get => _center ?? BoundingBox?.Center ?? new Point3D(0, 0, 0);
            internal set => _center = value;
        }

        private static ModelItem Composite(ModelItem item) =>
            item == null ? null : new[] { item }.Concat(item.Ancestors).FirstOrDefault(i => i.IsComposite) ?? item;
    }
}
