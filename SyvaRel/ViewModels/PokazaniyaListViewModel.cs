/*
 * A bindable row with a group name, a name, a value and a ValueED string, where each setter raises
 * a change notification through SetProperty. The nested Grouping holds a fixed group key and an
 * observable copy of its items for grouped lists.
 */
using Microsoft.Maui.Controls.Internals;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SyvaRel.ViewModels
{
    /// <summary>
    /// Keeps every member from being removed when the app is trimmed by the linker.
    /// </summary>
    [PreserveAttribute(AllMembers = true)]
    public class PokazaniyaListViewModel : BaseViewModel
    {
        private string group;
        public string GroupName
        {
            get => group;
            set => SetProperty(ref group, value);
        }


        private string name;
        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }


        private string values;
        public string Value
        {
            get => values;
            set => SetProperty(ref values, value);
        }

        /// <summary>
        /// A second display string kept beside Value.
        /// </summary>
        private string valuesED;
        public string ValueED
        {
            get => valuesED;
            set => SetProperty(ref valuesED, value);
        }


        public PokazaniyaListViewModel()
        {
        }

        public class Grouping<K, T> : ObservableCollection<T>
        {
            public K GroupName { get; private set; }

            /// <summary>
            /// The items are copied once, in order, and GroupName cannot change after construction
            /// because its setter is private.
            /// </summary>
            public Grouping(K name, IEnumerable<T> items)
            {
                this.GroupName = name;
                foreach (T item in items)
                    this.Items.Add(item);
            }
        }

     
        
    }
}
