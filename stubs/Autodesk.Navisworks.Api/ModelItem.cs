// Stand-in of the CAD host's API (Navisworks): models, the item tree and its properties, only
// the members the plug-in uses. Not the host's code; the content comes from a scene file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public class Model
    {
        public string FileName { get; internal set; }
        public ModelItem RootItem { get; internal set; }
    }

    /// <summary>The document's models and the temporary state of their items.</summary>
    public class ModelCollection : List<Model>
    {
        public IEnumerable<ModelItem> RootItems => this.Select(m => m.RootItem);

        public void SetHidden(IEnumerable<ModelItem> items, bool hidden)
        {
            foreach (ModelItem item in items) item.IsHidden = hidden;
        }

        /// <summary>
        /// Only the listed items store the colour. The host also paints the geometry beneath a
        /// listed parent, but here the descendants keep no colour of their own.
        /// </summary>
        public void OverrideTemporaryColor(IEnumerable<ModelItem> items, Color color)
        {
            foreach (ModelItem item in items) item.TemporaryColor = color;
        }

        public void OverrideTemporaryTransparency(IEnumerable<ModelItem> items, double transparency)
        {
            foreach (ModelItem item in items) item.TemporaryTransparency = transparency;
        }

        public void ResetAllTemporaryMaterials()
        {
            foreach (ModelItem item in RootItems.SelectMany(r => r.DescendantsAndSelf))
            {
                item.TemporaryColor = null;
                item.TemporaryTransparency = null;
            }
        }
    }

    public class ModelItem
    {
        internal readonly List<ModelItem> ChildList = new List<ModelItem>();

        public string DisplayName { get; internal set; }
        public ModelItem Parent { get; internal set; }
        public Model Model { get; internal set; }
        public bool IsComposite { get; internal set; }
        public bool IsHidden { get; internal set; }
        public Guid InstanceGuid { get; internal set; }
        public PropertyCategoryCollection PropertyCategories { get; } = new PropertyCategoryCollection();

        /// <summary>The item's own geometry box; null for a node without geometry.</summary>
        internal BoundingBox3D Geometry { get; set; }

        internal Color TemporaryColor { get; set; }
        internal double? TemporaryTransparency { get; set; }

        public bool HasGeometry => Geometry != null;

        public IEnumerable<ModelItem> Children => ChildList;

        public IEnumerable<ModelItem> Ancestors
        {
            get
            {
                for (ModelItem parent = Parent; parent != null; parent = parent.Parent) yield return parent;
            }
        }

        public IEnumerable<ModelItem> DescendantsAndSelf => new[] { this }.Concat(ChildList.SelectMany(c => c.DescendantsAndSelf));

        /// <summary>The item's own box, or the union of its descendants' boxes; null when none has one.</summary>
        public BoundingBox3D BoundingBox() => DescendantsAndSelf.Select(i => i.Geometry).Aggregate((BoundingBox3D)null, BoundingBox3D.Union);
    }

    public class ModelItemCollection : List<ModelItem>
    {
    }

    public class PropertyCategory
    {
        public string Name { get; internal set; }
        public string DisplayName { get; internal set; }
        public DataPropertyCollection Properties { get; } = new DataPropertyCollection();
    }

    public class PropertyCategoryCollection : List<PropertyCategory>
    {
        public PropertyCategory FindCategoryByName(string name) => Find(c => c.Name == name);

        public PropertyCategory FindCategoryByDisplayName(string displayName) => Find(c => c.DisplayName == displayName);
    }

    public class DataProperty
    {
        public string Name { get; internal set; }
        public string DisplayName { get; internal set; }
        public VariantData Value { get; internal set; }
    }

    public class DataPropertyCollection : List<DataProperty>
    {
        public DataProperty FindPropertyByName(string name) => Find(p => p.Name == name);

        public DataProperty FindPropertyByDisplayName(string displayName) => Find(p => p.DisplayName == displayName);
    }

    /// <summary>A property value: a whole number, a text, or another number or flag.</summary>
    public class VariantData
    {
        private readonly object _value;

        internal VariantData(object value)
        {
            _value = value;
        }

        public bool IsInt32 => _value is int;
        public bool IsDisplayString => _value is string;

        public int ToInt32() => (int)_value;

        /// <summary>
        /// Numbers come out in invariant culture with no unit text, while the host's display
        /// strings carry its formatting and units, so text compared against host output may not
        /// match here.
        /// </summary>
        public string ToDisplayString() => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";
    }
}
