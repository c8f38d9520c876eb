/*
 * Holds the array of news items for display and raises PropertyChanged when a different array is
 * assigned.
 */
using System.ComponentModel;
using EvdaTec.VisualStudio.Models;

namespace EvdaTec.VisualStudio.ViewModels
{
    class NewsViewModel : INotifyPropertyChanged
    {
        private NewsItem[] _newsItems;

        public event PropertyChangedEventHandler PropertyChanged;

        public NewsItem[] NewsItems
        {
            get => _newsItems;
            set
            {
                // Equals on arrays compares references, so changing elements inside the current
                // array raises no event; only assigning a new array does.
                if (Equals(_newsItems, value)) return;
                _newsItems = value;
                OnPropertyChanged("NewsItems");
            }
        }

        public NewsViewModel()
        {
            
        }
        
        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
