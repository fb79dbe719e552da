/*
 * Base for bindable models: SetProperty stores a new value, runs an optional callback and raises
 * PropertyChanged, taking the property name from the calling member.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlvoVex.Models.Infrastructure
{
    public class NotifyPropertyChangedModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName] string propertyName = "",
            System.Action onChanged = null)
        {
            // Equal values return false with no callback and no event, so assigning a property its
            // current value stays silent.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            // The callback runs before PropertyChanged, so listeners already see any state it
            // updates.
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
