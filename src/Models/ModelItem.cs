using Autodesk.Navisworks.Api;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.Models
{
    /// <summary>
    /// Wrapper for a Navisworks Model with a display name.
    /// </summary>
    public class SelectableModel
    {
        public string DisplayName { get; set; }
        public Model NavModel { get; set; }
    }

    /// <summary>
    /// One found element with its ID and source model.
    /// </summary>
    public class FoundElement
    {
        public long Id { get; set; }
        public string DisplayName { get; set; }
        public string ModelName { get; set; }
        /// <summary>
        /// Keeps the Navisworks item itself, so the element can be selected again without looking
        /// it up by Id.
        /// </summary>
        public ModelItem NavItem { get; set; }
    }

    public class GroupByOption
    {
        public string DisplayName { get; set; }
        public string CategoryName { get; set; }
        public string PropertyName { get; set; }

        /// <summary>
        /// Lets a list or combo box with no item template show DisplayName.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
