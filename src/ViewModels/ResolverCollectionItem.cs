/*
 * Holds one resolver entry: a ResolverCommand, its title, subtitle and model text, and a stored
 * item collection, with an isolate toggle that drives its button caption.
 */
using Autodesk.Navisworks.Api;
using System.Windows;
using LorroFen.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels
{
    public class ResolverCollectionItem : ObservableObject
    {
        private bool _isIsolated;
        public ResolverCommand Command { get; set; }
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string Model { get; set; }
        public ModelItemCollection StoredItems { get; set; }

        public bool IsIsolated
        {
            get => _isIsolated;
            set
            {
                // IsolateButtonText is computed, so its change is raised by hand, even when the
                // value did not change.
                SetProperty(ref _isIsolated, value);
                OnPropertyChanged(nameof(IsolateButtonText));
            }
        }

        public string IsolateButtonText => IsIsolated ? "Вернуть" : "Показать";
    }
}
