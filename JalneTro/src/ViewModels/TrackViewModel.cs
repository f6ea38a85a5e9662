/*
 * Reactive model of one timeline track; name, visibility and height raise ReactiveUI change
 * notifications, and the track owns a live collection of clip view models.
 */
using System.Collections.ObjectModel;
using ReactiveUI;

namespace JalneTro.ViewModels;


    public class TrackViewModel : ReactiveObject
    {
        private string _name;
        /// <summary>
        /// Unlike the other properties, this raises no change notification, so bound views won't
        /// pick up later changes.
        /// </summary>
        public bool IsBaseVideo { get; set; }
        public string Name 
        { 
            get => _name; 
            set => this.RaiseAndSetIfChanged(ref _name, value); 
        }

        private bool _isVisible = true;
        public bool IsVisible 
        { 
            get => _isVisible; 
            set => this.RaiseAndSetIfChanged(ref _isVisible, value); 
        }

        private double _height = 60; // Default track height
        public double Height 
        { 
            get => _height; 
            set => this.RaiseAndSetIfChanged(ref _height, value); 
        }

        public ObservableCollection<ClipViewModel> Clips { get; } = new ObservableCollection<ClipViewModel>();

        public TrackViewModel(string name)
        {
            _name = name;
        }
    }
