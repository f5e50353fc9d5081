/*
 * A bindable row with a group name, a name and a value, where each setter raises a change
 * notification through SetProperty. The nested Grouping pairs a fixed group key with an observable
 * collection of its items, for use in grouped lists.
 */
using Microsoft.Maui.Controls.Internals;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using static SyvaRel.ViewModels.PokazaniyaListViewModel;


namespace SyvaRel.ViewModels
{
    /// <summary>
    /// Keeps every member of the class from being removed when the app is trimmed by the linker.
    /// </summary>
    [PreserveAttribute(AllMembers = true)]
    public class InfoListItemViewModel : BaseViewModel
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


        public InfoListItemViewModel()
        {
        }

        public class Grouping<K, T> : ObservableCollection<T>
        {
            public K GroupName { get; private set; }

            /// <summary>
            /// The items are copied in enumeration order at construction; later changes to the
            /// source are not reflected. A null items argument throws when the foreach starts.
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
