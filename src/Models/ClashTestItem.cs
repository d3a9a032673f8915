/*
 * Models one clash test in a selectable list; only IsSelected raises change notifications, so
 * bindings refresh when it toggles.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.Models
{
    public class ClashTestItem : ObservableObject
    {
        private bool _isSelected;

        public string DisplayName { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            // SetProperty raises PropertyChanged only when the new value differs from the stored
            // one.
            set => SetProperty(ref _isSelected, value);
        }

        public int TestIndex { get; set; }

        public string SelectionAName { get; set; }

        public string SelectionBName { get; set; }
    }
}
